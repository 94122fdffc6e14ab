using System.Collections.Generic;

namespace PromotionService.DataAccess
{
    /// <summary>
    /// Names and values of request parameters.
    /// </summary>
    internal class ParametersCollection : Dictionary<string, string>
    {
    }
}
