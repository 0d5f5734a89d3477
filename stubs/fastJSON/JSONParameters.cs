// Stand-in for the outside fastJSON library's settings: the members that src/fastJSON/json.cs sets.
using System;

namespace fastJSON
{
    public sealed class JSONParameters
    {
        public bool SerializeNullValues = true;
        public bool EnableAnonymousTypes;
        public bool UseEscapedUnicode = true;
        public Type SerializeAttributeType;
    }
}
