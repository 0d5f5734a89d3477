/*
 * Static helper that converts objects to JSON with one shared JSONParameters built once in the
 * static constructor, and parses JSON through JSON.Instance.
 */
namespace fastJSON
{
    public static class json
    {
        public static JSONParameters settings;

        static json()
        {
            settings = new JSONParameters();
            settings.SerializeNullValues = true;
            settings.EnableAnonymousTypes = true;
            settings.UseEscapedUnicode = false;
            // The later assignment wins, so null values are omitted from output.
            settings.SerializeNullValues = false;
            settings.SerializeAttributeType = typeof(System.Runtime.Serialization.DataMemberAttribute);
        }

        public static string stringify(object o)
        {
            return JSON.Instance.ToJSON(o, settings);
        }

        public static string ToJson(this object o)
        {
            return stringify(o);
        }

        /// <summary>
        /// Deserialization does not pass settings; only the serializing methods use them.
        /// </summary>
        public static T ToObject<T>(string s)
        {
            return JSON.Instance.ToObject<T>(s);
        }

        public static object ToRawObjec(string s)
        {
            return JSON.Instance.ToObject(s);
        }
    }
}
