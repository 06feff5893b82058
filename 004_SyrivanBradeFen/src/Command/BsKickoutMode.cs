namespace Syrivan.BradeFen.Command
{
    /// <summary>
    /// Mode byte sent with the kickout request.
    /// </summary>
    public enum BsKickoutMode
    {
        /// <summary>
        /// 설정 변경시 설정값은 남겨두고 메쉬정보만 삭제
        /// </summary>
        KeepConfigurations = 0,
        /// <summary>
        /// 설정 변경시 설정값도 모두 초기화
        /// </summary>
        EraseConfigurations = 1,
    }
}
