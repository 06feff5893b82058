namespace Syrivan.BradeFen.Command
{
    /// <summary>
    /// 알맞은 범위 내에서 단계 값용도로 사용
    /// </summary>
    public enum BsLevel
    {
        /// <summary>
        /// Level 정보: Off.
        /// </summary>
        Off = 0x00,

        /// <summary>
        /// Level 맵 즉 부하 밝기 단계.
        /// </summary>
        LevelMapIndexMin = 0x01,

        /// <summary>
        /// Level 맵 즉 부하 밝기 단계.
        /// </summary>
        LevelMapIndexMax = 0x64,

        /// <summary>
        /// Level 팔레트 즉 RGB LED 또는 DALI RGBW 조명 조건 값들.
        /// </summary>
        PaletteIndexMin = 0x65,

        /// <summary>
        /// Level 팔레트 즉 RGB LED 또는 DALI RGBW 조명 조건 값들.
        /// </summary>
        PaletteIndexMax = 0xC8,

        /// <summary>
        /// Level 신.
        /// </summary>
        SceneIndexMin = 0xC9,

        /// <summary>
        /// Level 신.
        /// </summary>
        SceneIndexMax = 0xD8,

        /// <summary>
        /// Level 스케쥴.
        /// </summary>
        ScheduleIndexMin = 0xD9,

        /// <summary>
        /// Level 스케쥴.
        /// </summary>
        ScheduleIndexMax = 0xE8,

        /// <summary>
        /// Level 무시.
        /// </summary>
        Ignore = 0xF0,

        /// <summary>
        /// Level 수동.
        /// </summary>
        User = 0xFA,

        /// <summary>
        /// Level 활성.
        /// </summary>
        Active = 0xFD,

        /// <summary>
        /// Level 중간.
        /// </summary>
        Interim = 0xFE,

        /// <summary>
        /// Level 대기.
        /// </summary>
        Idle = 0xFF,
    }
}
