/*
 * Holds social sign-in data. Facebook's id and name live in the shared static _id and _name, so
 * every Facebook instance, and any code reading the fields, sees the last values set. GooglePlus
 * keeps its access token per instance.
 */
namespace quadeZa.classes
{
    static class SocialNetwork
    {
        public static string _id;
        public static string _name;

        public class GooglePlus
        {
            public string access_token { get; set; }
        }

        public class Facebook
        {
            public string id
            {
                get { return _id; }
                set { _id = value; }
            }

            public string name
            {
                get { return _name; }
                set { _name = value; }
            }
        }
    }
}
