/*
 * Turns a JSON string into a Response of T using Json.NET. Blank input gives a response with
 * neither result nor error, and a deserialization failure sets an error message instead of
 * throwing.
 */
using Newtonsoft.Json;

namespace PromotionService.DataAccess
{
	internal class PromotionParser<T> : Parser<T>
	{
		public override Response<T> Parse(string data)
		{
			var response = new Response<T>();

			if (!string.IsNullOrWhiteSpace(data))
			{
				try
				{
					response.Result = JsonConvert.DeserializeObject<T>(data);
				}
				catch
				{
					response.Error = new RequestError { Message = "Can't deserialize data." };
				}
			}

			return response;
		}
	}
}
