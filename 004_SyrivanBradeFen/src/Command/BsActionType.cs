namespace Syrivan.BradeFen.Command
{
    /// <summary>
    /// Implicit members count up: SetLevelIdle is 0x21, SetLevelInterim 0x22, SetLevelUser 0x31.
    /// </summary>
    public enum BsActionType
    {
        /// <summary>
        /// Action 타입 정보: 없음.
        /// </summary>
        None = 0x00,

        /// <summary>
        /// Action 타입 정보: 짧게 켜고 끄기를 반복 (Blink).
        /// </summary>
        OnOffBlinkShort = 0x10,

        /// <summary>
        /// Action 타입 정보: 부하율 흔들림 제거한 단계에서 특정 scene index로 이동.
        /// </summary>
        SetLevelDiscrete = 0x20,

        /// <summary>
        /// Action 타입 정보: 부하율 대기 (Idle).
        /// </summary>
        SetLevelIdle,

        /// <summary>
        /// Action 타입 정보: 부하율 중간 대기 (Interim) (사용X).
        /// </summary>
        SetLevelInterim,

        /// <summary>
        /// Action 타입 정보: 부하율 활성화 (Active).
        /// </summary>
        SetLevelActive = 0x30,

        /// <summary>
        /// Action 타입 정보: 부하율 강제 설정 (User).
        /// </summary>
        SetLevelUser,
    };
}
