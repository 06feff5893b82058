namespace Syrivan.BradeFen.Command
{
    /// <summary>
    /// BroadcastMode follows as 0x81.
    /// </summary>
    public enum DlConfigType
    {
        OutputLevelMap = 0x10,

        /// <summary>
        /// 페이드 인/아웃 설정 시간, Max: 60 sec, Time step = 100ms
        /// </summary>
        FadeTime = 0x20,

        /// <summary>
        /// Setting the DALI slave address and broadcast mode.
        /// </summary>
        DaliSlaveAddress = 0x80,
        BroadcastMode,
    }
}
