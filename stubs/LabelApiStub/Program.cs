// 标签API服务器的替身（stand-in）：真正的标签API服务器在此无法获得。
// 用 PubBlock 相同的当日密钥解密请求；是合法JSON则原样返回，否则返回 ResultApiInfoDTO 形式的错误。
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PubLPApi;

namespace LabelApiStub
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Start(args[0]);
            Console.WriteLine("LabelApiStub listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// 在指定URL前缀上启动服务，调用返回值的 Close() 停止
        /// </summary>
        /// <param name="prefix">URL前缀，如 http://127.0.0.1:8090/</param>
        /// <returns>监听器</returns>
        public static HttpListener Start(string prefix)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Thread thread = new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        Answer(listener.GetContext());
                    }
                    catch (Exception)
                    {
                    }
                }
            });
            thread.IsBackground = true;
            thread.Start();
            return listener;
        }

        /// <summary>
        /// 解密请求并返回：合法JSON原样返回，否则返回错误信息
        /// </summary>
        private static void Answer(HttpListenerContext context)
        {
            string answer;
            try
            {
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string key = string.Format("PLACEHOLDER_KEY_PREFIX{0}", DateTime.Now.ToString("yyyy_MM_dd"));
                answer = AESHelper.Decrypt(body.Trim('"'), key);
                JToken.Parse(answer);
            }
            catch (Exception ex)
            {
                answer = JsonConvert.SerializeObject(new ResultApiInfoDTO { Code = 400, Message = ex.Message, ErrorCode = ex.GetType().Name });
            }
            byte[] buf = Encoding.UTF8.GetBytes(answer);
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(buf, 0, buf.Length);
            context.Response.Close();
        }
    }
}
