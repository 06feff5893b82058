namespace Syrivan.BradeFen.Command
{
    /// <summary>
    /// Unlike LiConfigType, the level map is 2 and fades start at 0x10, so FadeTimeOut is 0x11.
    /// </summary>
    public enum LtConfigType
    {
        /// <summary>
        /// 조명 Output 조건 (사용 안함)
        /// </summary>
        OutputType = 0,

        /// <summary>
        /// PWM에 들어오는 주파수 정보
        /// </summary>
        OutputPwmFrequency = 1,

        /// <summary>
        /// 조명의 0 ~ 100 Level에 대한 조도 값
        /// </summary>
        OutputLevelMap = 2,

        /// <summary>
        /// 조명이 Level이 증가할 때 페이드인 시간 간격, 최대시간 60초
        /// </summary>
        FadeTimeIn = 0x10,

        /// <summary>
        /// 조명이 Level이 감소할 때 페이드아웃 시간 간격, 최대시간 60초
        /// </summary>
        FadeTimeOut,
    }
}
