/*
 * Named request values built on Json.NET's JProperty, with a Post flag and an IsEmpty test. The
 * file variant carries a COM IStream and a file name in place of a string value, and it is always
 * marked for posting.
 */
using System.Runtime.InteropServices.ComTypes;
using Newtonsoft.Json.Linq;

namespace Syromex.UpgradeWrap.Helpers
{
    class RequestParameter: JProperty
    {
        public bool Post; 

        public RequestParameter(string name, string value) 
            : this(name, value, false)
        {}
        public RequestParameter(string name, string value, bool post)
            : base(name, value)
        {
            this.Post = post;
        }

        public virtual bool IsEmpty
        {
            get { return false; }
        }

    }

    class RequestFileParameter : RequestParameter
    {
        public IStream Stream;
        public string FileName;
        public RequestFileParameter(string name, IStream stream, string fileName)
            : base(name,null)
        {
            this.Post = true;
            this.Stream = stream;
            this.FileName = fileName;
        }

        public override bool IsEmpty
        {
            get
            {
                // Counts as empty only when the file name is null or empty and no stream is set.
                // Either one alone makes it non-empty.
                return string.IsNullOrEmpty(FileName) && Stream == null;
            }
        }
    }
}
