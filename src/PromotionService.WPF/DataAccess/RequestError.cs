namespace PromotionService.DataAccess
{
    /// <summary>
    /// Error of a failed request.
    /// </summary>
    internal class RequestError
    {
        /// <summary>
        /// Response body of a non-success status, or a fixed text when no response arrived.
        /// </summary>
        public string Message { get; set; }
    }
}
