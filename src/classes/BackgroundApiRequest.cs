/*
 * Runs one ApiRequest.Request on a BackgroundWorker, passing the fields as its arguments in order.
 * Run returns at once, and nothing reads the response or any exception. The delegate reads the
 * fields only when it runs.
 */
using System.ComponentModel;

namespace quadeZa.classes
{
    class BackgroundApiRequest
    {
        public string url;
        public string json;
        public string method;
        public bool keyValid;
        public bool tokenValid;
        public bool addIfModifiedSince;

        public static void Run(BackgroundApiRequest request)
        {
            var worker = new BackgroundWorker();
            worker.DoWork += delegate
            {
                new ApiRequest().Request(request.url, request.json, request.method, request.keyValid, request.tokenValid, request.addIfModifiedSince);
            };
            worker.RunWorkerAsync();
        }
    }
}
