/*
 * Plain data shapes for the web API's JSON, with lowercase and underscore property names that
 * match the JSON keys, so serializers map them by name. Request bodies wrap their payload under
 * one property: RootObject under device, RootObjectPost under text_clipboard and UserRootObject
 * under user, giving for example {"user":{"email":...}}. Message is the type the upload helper
 * returns, and Auth holds a list of them together with file-name and content fields.
 * RootObjectClass is the user record read by the settings window.
 */
using System.Collections.Generic;

namespace quavoLix
{
    public class Response
    {
        public string message { get; set; }
        public int status { get; set; }
        public bool success { get; set; }
    }



    public class TextClipboard
    {
        public string text { get; set; }
    }

    public class DeviceName
    {
        public string name { get; set; }
    }

    public class RootObject
    {

        public DeviceName device { get; set; }
    }

    public class RootObjectPost
    {
        public TextClipboard text_clipboard { get; set; }
    }



    public class DeviceListResponse
    {
        public int id { get; set; }
        public string type { get; set; }
        public string created_at { get; set; }
        public string updated_at { get; set; }
        public string text { get; set; }
        public string file_url { get; set; }
        public string content_type { get; set; }
        public string file_size { get; set; }
        public int device_id { get; set; }
        public string url { get; set; }
        /// <summary>
        /// Typed as a string here, unlike the bool success field in Response.
        /// </summary>
        public string success { get; set; }


    }


    public class Message
    {
        public int id { get; set; }
        public string type { get; set; }
        public string created_at { get; set; }
        public string updated_at { get; set; }
        public string text { get; set; }
        public string file_url { get; set; }
        public string content_type { get; set; }
        public string file_size { get; set; }
        public int device_id { get; set; }
        public string url { get; set; }
        public string success { get; set; }
        /// <summary>
        /// The only field Message adds beyond the fields of DeviceListResponse.
        /// </summary>
        public string kind { get; set; }
    }

    public class Auth
    {
        /// <summary>
        /// A list, so one Auth can carry several clipboard entries at once.
        /// </summary>
        public List<Message> message { get; set; }
        public int status { get; set; }
        public bool success { get; set; }
        public string WebContent { get; set; }
        public string ImageFileName { get; set; }
        public string LocalImageFileName { get; set; }
        public string NotModified { get; set; }
    }


    public class Device
    {
        public int id { get; set; }
        /// <summary>
        /// Typed as object, so it accepts a JSON string, null or any other JSON value without
        /// failing deserialization.
        /// </summary>
        public object name { get; set; }
        public string os { get; set; }
        public string auth_key { get; set; }
        public int user_id { get; set; }
    }


    public class RootObjectClass
    {
        public int id { get; set; }
        public string email { get; set; }
        public string full_name { get; set; }
        /// <summary>
        /// Holds a list of devices alongside the single device property below, each mapped from its
        /// own JSON key.
        /// </summary>
        public List<Device> devices { get; set; }
        public Device device { get; set; }


    }


    public class DeviceLogin
    {
        public int id { get; set; }
        public string name { get; set; }
        public string os { get; set; }
        public string auth_key { get; set; }
        public string url { get; set; }
    }

    public class User
    {
        public string email { get; set; }
        public string password { get; set; }
        /// <summary>
        /// The settings window fills this with the same text as password.
        /// </summary>
        public string password_confirmation { get; set; }
        public string full_name { get; set; }
    }

    public class UserRootObject
    {
        public User user { get; set; }
    }



}
