/*
 * JSON shapes for token requests and responses, serialized with Newtonsoft.Json. Each JsonProperty
 * attribute fixes the lowercase key used on the wire, so a C# property can be renamed without
 * changing the JSON, but changing a key string does change the format. The response nests a user
 * and a client object. UserModel has no attributes, so its JSON keys are the member names as
 * written, such as access_token.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace AgentManager.BLL.Models
{
    public class TokenRequestModel
    {
        [JsonProperty("username")] public string Username { get; set; }
        [JsonProperty("password")] public string Password { get; set; }
        [JsonProperty("clientsecret")] public string ClientSecret { get; set; }
        [JsonProperty("clientname")] public string ClientName { get; set; }
        [JsonProperty("apiname")] public string ApiName { get; set; }
    }

    public class TokenResponseModel
    {
        [JsonProperty("user")] public User UserData { get; set; }
        [JsonProperty("requestapi")] public string RequestApi { get; set; }
        [JsonProperty("client")] public Client ClientData { get; set; }
        /// <summary>
        /// The property name is lowercase, but the JSON key comes from the attribute.
        /// </summary>
        [JsonProperty("token")] public string token { get; set; }

    }

    public class User
    {
        [JsonProperty("username")] public string Username { get; set; }
        [JsonProperty("password")] public string Password { get; set; }

    }

    public class Client
    {
        [JsonProperty("clientname")] public string Name { get; set; }
        [JsonProperty("secret")] public string Secret { get; set; }

    }

    public class UserModel
    {
        public int Id { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string access_token { get; set; }



    }

}
