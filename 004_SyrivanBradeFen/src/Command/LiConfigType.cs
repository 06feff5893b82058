namespace Syrivan.BradeFen.Command
{
    /// <summary>
    /// Implicit values give OutputVoltage 1, OutputFrequency 2 and FadeTimeOut 0x21.
    /// </summary>
    public enum LiConfigType
    {
        /// <summary>
        /// 조명 Output 조건 (사용 안함)
        /// </summary>
        OutputType = 0,

        /// <summary>
        /// 조명의 입력전원을 AC열원(1)과 DC열원(2) 여부를 판단
        /// </summary>
        OutputVoltage,

        /// <summary>
        /// 조명에 입력되는 전원이 60Hz(1), 50Hz(2) 인지 판단
        /// </summary>
        OutputFrequency,

        /// <summary>
        /// 조명의 0 ~ 100 Level에 대한 조도 값
        /// </summary>
        OutputLevelMap = 0x10,

        /// <summary>
        /// 조명이 Level이 증가할 때 페이드인 시간 간격, 최대시간 60초
        /// </summary>
        FadeTimeIn = 0x20,

        /// <summary>
        /// 조명이 Level이 감소할 때 페이드아웃 시간 간격, 최대시간 60초
        /// </summary>
        FadeTimeOut
    }
}
