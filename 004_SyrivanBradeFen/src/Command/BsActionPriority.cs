namespace Syrivan.BradeFen.Command
{
    /// <summary>
    /// Priority byte; higher value wins. Lowest and Highest are aliases, so they share values 0 and
    /// 255.
    /// </summary>
    public enum BsActionPriority
    {
        /// <summary>
        /// 장치 스스로 설정
        /// </summary>
        Autonomous = 0,

        /// <summary>
        /// 강제로 변경
        /// </summary>
        Override = 128,

        /// <summary>
        /// 관리자급으로 변경
        /// </summary>
        Supervisor = 224,

        /// <summary>
        /// 시스템 관리급으로 변경
        /// </summary>
        God = 255,

        // alias
        /// <summary>
        /// alias of BsActionPriority.Autonomous
        /// </summary>
        Lowest = Autonomous,

        /// <summary>
        /// alias of BsActionPriority.God
        /// </summary>
        Highest = God
    };
}
