/*
 * JSON shapes for the user sign-up body: RootObject wraps a User under user, with its devices in
 * devices_attributes. The lower-case property names are the wire names, which Json.NET writes and
 * reads as they stand. RootObjectResponse reads an answer whose email field is a list of messages,
 * such as ["has already been taken"].
 */
using System.Collections.Generic;

namespace quadeZa.classes.Registration
{
    public class DevicesAttribute
    {
        public string name { get; set; }
        public string kind { get; set; }
        public string os { get; set; }
    }

    public class User
    {
        public string email { get; set; }
        public string password { get; set; }
        public string full_name { get; set; }
        public string provider { get; set; }
        public string social_id { get; set; }
        public string token { get; set; }
        public List<DevicesAttribute> devices_attributes { get; set; }
    }

    public class RootObject
    {
        public User user { get; set; }
    }

    public class RootObjectResponse
    {
        public List<string> email { get; set; }
    }
}
