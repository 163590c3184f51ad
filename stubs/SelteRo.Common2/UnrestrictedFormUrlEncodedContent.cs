// Stand-in for the shared services library's form body (SelteRo.Common2): form-urlencoded content
// without the length limit of FormUrlEncodedContent.
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web;

namespace SelteRo.Common2
{
    public class UnrestrictedFormUrlEncodedContent : ByteArrayContent
    {
        public UnrestrictedFormUrlEncodedContent(IEnumerable<KeyValuePair<string, string>> pairs)
            : base(Encoding.ASCII.GetBytes(string.Join("&", pairs.Select(p => HttpUtility.UrlEncode(p.Key) + "=" + HttpUtility.UrlEncode(p.Value)))))
        {
            Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
        }
    }
}
