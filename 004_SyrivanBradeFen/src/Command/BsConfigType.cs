namespace Syrivan.BradeFen.Command
{
    /// <summary>
    /// Scene entries span 0x20 to 0x2F and schedule entries 0x30 to 0x3F, 16 slots each; Min and
    /// Max name the range ends.
    /// </summary>
    public enum BsConfigType
    {
        /// <summary>
        /// Config 타입 정보: 부하 밝기 비율 최솟값
        /// </summary>
        LevelMinimum = 0x00,

        /// <summary>
        /// Config 타입 정보: 부하 밝기 비율 최대값
        /// </summary>
        LevelMaximum = 0x01,

        /// <summary>
        /// Config 타입 정보: 설정 정보 0x02 (예약됨)
        /// </summary>
        LevelIdle = 0x02,

        /// <summary>
        /// Config 타입 정보: 사람이 없는 시간 지속시의 부하 밝기 비율
        /// </summary>
        LevelInterim = 0x03,

        /// <summary>
        /// Config 타입 정보: 사람이 없는 경우 Idle 상태 진입 전에 Interim 상태에서 지속하는 시간
        /// </summary>
        LevelInterimTime = 0x04,

        /// <summary>
        /// Config 타입 정보: 사람이 감지되었을 때 몇 초 동안 활성화할 것인지
        /// </summary>
        LevelActive = 0x05,

        /// <summary>
        /// Config 타입 정보: 부하율 초기값
        /// </summary>
        LevelInitial = 0x06,

        /// <summary>
        /// Config 타입 정보: 사람이 없는 경우 Idle로 진입하기 전에 Active 상태에서 지속할 시간
        /// </summary>
        LevelInitialTime = 0x07,

        /// <summary>
        /// Config 타입 정보: Scene 별 부하율 Min 값은 0 ~ 255 까지 할당된다
        /// </summary>
        SceneLevelMin = 0x20,

        /// <summary>
        /// Config 타입 정보: Scene 별 부하율 Max 값은 0 ~ 255 까지 할당된다
        /// </summary>
        SceneLevelMax = 0x2F,

        /// <summary>
        /// Config 타입 정보: Schedule 별 부하율 Min 값은 0 ~ 255 까지 할당된다
        /// </summary>
        ScheduleLevelMin = 0x30,

        /// <summary>
        /// Config 타입 정보: Schedule 별 부하율 Max 값은 0 ~ 255 까지 할당된다
        /// </summary>
        ScheduleLevelMax = 0x3F,
    };
}
