namespace HouseClient
{
    public static class StringResource
    {
        /// <summary>
        /// Said when a site rejects a form without saying why.
        /// </summary>
        public const string FormError = "表单提交失败，网站未返回原因，请稍后重试";
    }
}
