namespace PromotionService.DataAccess
{
    /// <summary>
    /// Result of a request.
    /// </summary>
    internal class Response<T>
    {
        /// <summary>
        /// Parsed result of the request, or the cached one when the request failed.
        /// </summary>
        public T Result { get; set; }

        /// <summary>
        /// Error of the request; null when it succeeded.
        /// </summary>
        public RequestError Error { get; set; }

        /// <summary>
        /// HasError and IsSuccess are always opposites. A response with no Error and no Result
        /// still counts as a success.
        /// </summary>
        public bool HasError => this.Error != null;

        public bool IsSuccess => this.Error == null;

        /// <summary>
        /// Where the result came from.
        /// </summary>
        public DataAccessMode ResultAccessMode { get; set; }
    }
}
