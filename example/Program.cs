/*
 * Makes one GetPubFuncData call from the command-line arguments url, json and retType, plus an
 * optional file name. It prints the return code, the returned text and the error message.
 */
using System;
using PubLPApi;

namespace PubLPApiExample
{
    /// <summary>
    /// 示例：用法 PubLPApiExample.exe url json retType [file]
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            string rtnVal = string.Empty;
            string errMsg = string.Empty;
            // The first three arguments are required, because fewer than three makes args[0..2]
            // throw before the call. A missing fourth argument is passed as an empty file name.
            int ret = new PubLableP().GetPubFuncData(args[0], args[1], args[2], args.Length > 3 ? args[3] : string.Empty, ref rtnVal, ref errMsg);
            Console.WriteLine(ret);
            Console.WriteLine(rtnVal);
            Console.WriteLine(errMsg);
        }
    }
}
