namespace Syrivan.BradeFen.Command
{
    /// <summary>
    /// Identity properties occupy 0 to 2; state and firmware sit high at 0xE0 and 0xF0.
    /// </summary>
    public enum BsPropertyType
    {
        /// <summary>
        /// Device의 제조사 식별자
        /// </summary>
        ManufacturerId = 0,

        /// <summary>
        /// Device의 일련번호
        /// </summary>
        ProductId = 0x01,

        /// <summary>
        /// Device의 Profile
        /// </summary>
        ProfileId = 0x02,

        /// <summary>
        /// 검색 결과: 미확인 기기
        /// </summary>
        CommissioningState = 0xE0,

        /// <summary>
        /// 저전력 기기의 빠른 응답 모드 유지 시간 (ms), 0이면 해제
        /// </summary>
        CurrentFastMode = 0xE1,

        /// <summary>
        /// 검색: 펌웨어 버전.
        /// </summary>
        FirmwareVersion = 0xF0,

        /// <summary>
        /// 검색: Nonce 펌웨어 버전.
        /// </summary>
        FirmwareOtaNonce = 0xF1,
    };
}
