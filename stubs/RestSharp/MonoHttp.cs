// Stand-in for RestSharp.Extensions.MonoHttp, which RestSharp no longer ships since 106.10:
// only the member the app calls, handing on to System.Web.HttpUtility.
namespace RestSharp.Extensions.MonoHttp
{
    public static class HttpUtility
    {
        public static string UrlEncode(string str) => System.Web.HttpUtility.UrlEncode(str);
    }
}
