namespace Syrivan.BradeFen.Command
{
    public enum LsConfigType
    {
        /// <summary>
        /// Numeric values are not in declaration order: Reference is 2 and Interval is 3. These doc
        /// tags sit after each member, so they attach to the next member rather than their own
        /// line.
        /// </summary>
        Enabled = 0,          /// <summary>루멕스 Lux 센서의 검색 모드 사용 여부</summary>
        Model = 1,            /// <summary>루멕스 센서의 내부 핸들러</summary>
        Interval = 3,         /// <summary>루멕스 Lux 센서의 Report 주기</summary>
        Reference = 0x02,     /// <summary>루멕스 Lux 센서의 표준 값</summary>
        Threshold = 0x04,     /// <summary>루멕스 Lux 센서의 Target 위치 감야</summary>
        Hysteresis = 0x05,    /// <summary>루멕스 Lux 센서의 이력 스파이크 값</summary>
        Target = 0x10,        /// <summary>루멕스 Lux 센서가 제어할 Target</summary>
    };
}
