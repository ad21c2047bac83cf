namespace PubLPApi
{
    /// <summary>
    /// 接口返回错误信息
    /// </summary>
    public class ResultApiInfoDTO
    {
        /// <summary>
        /// 返回代码
        /// </summary>
        public int Code { get; set; }

        /// <summary>
        /// 错误信息
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// 错误代码
        /// </summary>
        public string ErrorCode { get; set; }
    }
}
