namespace Syrivan.BradeFen.Command
{
    /// <summary>
    /// Implicit values give On as 0x11 and Toggle as 0x12.
    /// </summary>
    public enum BsControlOperation
    {
        /// <summary>
        /// 부하 출력 작동 정보: Blink (사용X).
        /// </summary>
        Blink = 0x00,

        /// <summary>
        /// 부하 출력 작동 정보: Off.
        /// </summary>
        Off = 0x10,

        /// <summary>
        /// 부하 출력 작동 정보: On.
        /// </summary>
        On,

        // 부하 출력 작동 정보: Toggle (On과 Off를 번갈아가며 작동).
        Toggle,

        /// <summary>
        /// 부하 출력 작동 정보: 디바이스 Commissioning (IdentifyProduct 기능이 작동되었음을 알리는 신호를 송출).
        /// </summary>
        Commission = 0x80,

        /// <summary>
        /// 부하 출력 작동 정보: 디바이스 Reboot (장치 리부팅).
        /// </summary>
        Reboot = 0xFF,
    };
}
