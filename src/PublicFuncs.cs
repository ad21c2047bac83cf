/*
 * Sends a JSON request to an HTTP endpoint as AES-encrypted text under a date-derived key, and
 * either hands back the response text or saves it to a file, logging each step to daily text
 * files. GetPubFuncData reads a base directory from the registry through RegistryHelper into the
 * shared static dirPath, then calls PubBlock, which encrypts with AESHelper.Encrypt and posts the
 * result. WriteLogData builds all its folders from dirPath, so its paths depend on GetPubFuncData
 * having set it first. Failures reach the caller as numeric codes plus a message rather than as
 * exceptions.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using Microsoft.Win32;

using Newtonsoft;
using Newtonsoft.Json;
using System.Security.Cryptography;

namespace PubLPApi
{
    /// <summary>
    /// 公共类：公共接口
    /// </summary>
    public class PubLableP
    {
        /// <summary>
        /// Static, so one value is shared by all instances; PubBlock overwrites it on every
        /// request.
        /// </summary>
        private static string PublicKey = "";
        /// <summary>
        /// Set by every GetPubFuncData call and read by WriteLogData when it builds log folders.
        /// </summary>
        private static string dirPath = string.Empty;

        /// <summary>
        /// Returns the whole response body as a string; any exception goes back to GetPubFuncData,
        /// which turns it into -1.
        /// </summary>
        private static string PubBlock(string Url, string Json )
        {
            string html = string.Empty;
            try
            {
                Encoding encoding = Encoding.UTF8;
                HttpWebRequest wReq = (HttpWebRequest)WebRequest.Create(Url);
                wReq.Method = "POST";
                wReq.Accept = "text/html, application/xhtml+xml, */*";
                wReq.ContentType = "application/json";
                //加密key
                PublicKey = string.Format("PLACEHOLDER_KEY_PREFIX{0}", System.DateTime.Now.ToString("yyyy_MM_dd"));
                //加密JSON
                string strJsonEnc = AESHelper.Encrypt(Json, PublicKey);
                //写入
                byte[] buf = encoding.GetBytes("\"" + strJsonEnc + "\"");
                // The body is the Base64 ciphertext of Json wrapped in double quotes, so it reads
                // as a JSON string literal. The key is a fixed prefix plus the local date as
                // yyyy_MM_dd, so it changes each day. ContentLength must be set before the request
                // stream is opened.
                wReq.ContentLength = buf.Length;
                using (Stream stream = wReq.GetRequestStream())
                {
                    stream.Write(buf, 0, buf.Length);
                }

                //返回
                HttpWebResponse resp = (HttpWebResponse)wReq.GetResponse();
                // The response is read as UTF-8 whatever charset the server declares.
                using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    html = reader.ReadToEnd();
                }


            }
            catch (Exception ex)
            {
                // Rethrown so the caller's catch reports it as an interface call failure.
                throw ex;
            }
            return html;
        }

        /// <summary>
        /// POST请求
        /// </summary>
        /// <param name="url">接口URL</param>
        /// <param name="json">请求参数（JSON格式）</param>
        /// <param name="retType">"0"或"2"将返回结果写入rtnVal；"1"将返回结果保存至ApiLoadFiles目录（file：指定保存文件名）</param>
        /// <param name="file">指定保存文件名(仅当retType="1"时生效)，保存在注册表Path目录下的ApiLoadFiles目录中</param>
        /// <param name="rtnVal">返回结果</param>
        /// <param name="errMsg">返回错误信息</param>
        /// <returns>1成功 0无返回值或接口返回错误 -1接口调用异常 -2返回值处理异常</returns>
        public int GetPubFuncData(string url, string json, string retType, string file, ref string rtnVal, ref string errMsg)
        {
            string fileName = string.Empty;
            string result = string.Empty;
            string filepath = string.Empty;

            // Falls back to "C:" when the registry value cannot be read, giving folders such as
            // C:\ApiLoadFiles and C:\ApiPubLog.
            dirPath = RegistryHelper.GetRegistryKey("HKEY_LOCAL_MACHINE\\SOFTWARE\\EVMETOR\\issLabelPrint_Api\\2.0", "Path", "C:");

            WriteLogData(">========================================================================", false);
            WriteLogData("输入各参数值：", false);
            WriteLogData("-->     url：" + url, false);
            WriteLogData("-->     json：" + json, false);
            WriteLogData("-->     retType：" + retType, false);
            WriteLogData("-->     file：" + file, false);

            //--1.发送请求获取返回值
            try
            {
                result = PubBlock(url, json);

                // Any response containing the text "ErrorCode" is taken as an error object. Its
                // Message goes to errMsg, and result is cleared so the length check below returns
                // 0. A null Message makes ToString throw, and the outer catch then returns -1.
                if (result.Contains("ErrorCode"))
                {
                    ResultApiInfoDTO api = JsonConvert.DeserializeObject<ResultApiInfoDTO>(result);
                    WriteLogData("接口返回值：", false);
                    WriteLogData("-->     Code：" + api.Code.ToString(), false);
                    WriteLogData("-->     Message：" + api.Message, false);
                    WriteLogData("-->     ErrorCode：" + api.ErrorCode, false);

                    errMsg = api.Message.ToString();
                    result = "";
                }

                // An empty body or a cleared error both return 0, leaving rtnVal unchanged.
                if(result.Length<=0)
                    return 0;

                //--2.结果处理
                try
                {
                    // A retType other than "0", "1" or "2" stores nothing yet still returns 1.
                    switch (retType)
                    {
                        case "0":
                        case "2":
                            // Removes every double quote, not only the outer pair: "\"a\"b\""
                            // becomes a b joined, i.e. ab.
                            rtnVal = result.Replace("\"","");
                            break;
                        case "1":
                            // The caller's file name is appended unchanged to this folder. The
                            // folder is created when missing.
                            filepath = dirPath + "\\ApiLoadFiles";
                            if (!Directory.Exists(filepath))
                            {
                                Directory.CreateDirectory(filepath);
                            }
                            fileName =  filepath + "\\" + file;
                            // Saved in GB2312, while log files are written in UTF-8.
                            File.WriteAllText(fileName, result, Encoding.GetEncoding("gb2312"));
                            break;
                    }
                }
                catch (Exception e)
                {
                    // -2 separates a failure in saving or storing the result from a failure of the
                    // call itself.
                    errMsg = e.Message.ToString();

                    WriteLogData("返回值处理异常：", true);
                    WriteLogData(errMsg, true);

                    return -2;
                }

            }
            catch (Exception e)
            {
                errMsg = e.Message.ToString();

                WriteLogData("接口调用异常：", true);
                WriteLogData(errMsg, true);

                return -1;
            }

            return 1;
        }

        /// <summary>
        /// 记录日志文件
        /// </summary>
        /// <param name="strMsg">记录内容</param>
        /// <param name="bErr">是否为问题记录(true:问题记录，保存至ErrLog目录下)</param>
        public static void WriteLogData(string strMsg, bool bErr = false)
        {
            // Null, empty or whitespace-only messages are dropped without touching the file
            // system.
            if (strMsg != null && !string.IsNullOrEmpty(strMsg.Trim()))
            {
                FileStream fs = null;
                // Any exception while logging is swallowed, so logging never breaks the calling
                // code.
                try
                {
                    string path = string.Empty;
                    path = dirPath + "\\ApiPubLog";
                    // Error entries go to an ErrLog subfolder. Each folder holds one file per day,
                    // named yyyyMMdd.txt.
                    if (bErr) path = dirPath + "\\ApiPubLog\\ErrLog";

                    string logFileName = Path.Combine(path, DateTime.Now.ToString("yyyyMMdd") + ".txt");
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }

                    if (!File.Exists(logFileName))
                    {
                        fs = File.Create(logFileName);
                    }
                    else
                    {
                        // Resets attributes such as read-only before opening the file for append.
                        File.SetAttributes(logFileName, FileAttributes.Normal);
                        fs = File.Open(logFileName, FileMode.Append);
                    }

                    if (fs != null)
                    {
                        StringBuilder sb = new StringBuilder();

                        // Each entry is a single CRLF-terminated line with a millisecond timestamp
                        // and the trimmed message.
                        sb.Append("时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff") + ":" + strMsg.Trim() + "\r\n");
                        byte[] strBytes = Encoding.UTF8.GetBytes(sb.ToString());
                        fs.Write(strBytes, 0, strBytes.Length);
                        fs.Flush();
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    try
                    {
                        // Closing here runs on both paths; errors while closing are ignored too.
                        if (fs != null)
                        {
                            fs.Close();
                            fs.Dispose();
                        }
                    }
                    catch (Exception)
                    {

                    }
                }
            }
        }
    }

    /// <summary>
    /// 读取注册表信息
    /// </summary>
    public static class RegistryHelper
    {
        /// <summary>
        /// 获取注册表信息
        /// </summary>
        /// <param name="regPath">注册表路径</param>
        /// <param name="regKey">注册表Key</param>
        /// <param name="def">失败返回默认值</param>
        /// <returns>当前Key对应值</returns>
        public static string GetRegistryKey(string regPath, string regKey, string def)
        {
            // Splits at the first backslash into hive name and subkey: "HKEY_CURRENT_USER\\A\\B"
            // gives "HKEY_CURRENT_USER" and "A\\B". A path without a backslash makes IndexOf
            // return -1, so Substring throws here, outside the try.
            string regHkey = regPath.Substring(0, regPath.IndexOf('\\'));
            string regSubkey = regPath.Substring(regPath.IndexOf('\\') + 1);
            string strValue;
            RegistryKey info = null;
            // A missing subkey leaves info null, and a missing value makes GetValue return null.
            // Either way the ToString call throws, and the catch returns def.
            try
            {
                switch (regHkey)
                {
                    case "HKEY_LOCAL_MACHINE":
                        info = Registry.LocalMachine.OpenSubKey(regSubkey);
                        break;
                    case "HKEY_CLASS_ROOT":
                    case "HKEY_CLASSES_ROOT":
                        info = Registry.ClassesRoot.OpenSubKey(regSubkey);
                        break;
                    case "HKEY_CURRENT_USER":
                        info = Registry.CurrentUser.OpenSubKey(regSubkey);
                        break;
                    case "HKEY_USERS":
                        info = Registry.Users.OpenSubKey(regSubkey);
                        break;
                    case "HKEY_CURRENT_CONFIG":
                        info = Registry.CurrentConfig.OpenSubKey(regSubkey);
                        break;
                    // Unrecognised hive names are read from HKEY_LOCAL_MACHINE.
                    default:
                        info = Registry.LocalMachine.OpenSubKey(regSubkey);
                        break;
                }
                
                //获取值
                strValue = info.GetValue(regKey).ToString();
            }
            catch
            {
                return def;
            }
            finally
            {
                // The key handle is closed whether the read succeeded or fell back to def.
                if (info != null)
                {
                    info.Close();
                }
            }
            return strValue;
        }
    }

    /// <summary>
    /// AES加解密
    /// </summary>
    public static class AESHelper
    {
        /// <summary>
        /// 16 ASCII characters, so 16 bytes, which is the AES block size.
        /// </summary>
        private const string Iv = "1234567812345678";
        /// <summary>
        /// AES加密
        /// </summary>
        /// <param name="str">需要加密的字符串</param>
        /// <param name="key">32位密钥</param>
        /// <returns>加密后的字符串</returns>
        public static string Encrypt(string str, string key)
        {
            // The key is used as its raw UTF-8 bytes. These must total 16, 24 or 32 bytes, or
            // setting Key throws.
            byte[] keyArray = System.Text.Encoding.UTF8.GetBytes(key);
            byte[] toEncryptArray = System.Text.Encoding.UTF8.GetBytes(str);

            RijndaelManaged rDel = new RijndaelManaged();
            rDel.Key = keyArray;
            // With PKCS7 padding, output is always rounded up to the next full block. A 16-byte
            // input becomes 32 cipher bytes, which is 44 Base64 characters.
            rDel.Mode = System.Security.Cryptography.CipherMode.ECB;
            rDel.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
            rDel.IV = System.Text.Encoding.UTF8.GetBytes(Iv);
            ICryptoTransform cTransform = rDel.CreateEncryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
            return Convert.ToBase64String(resultArray, 0, resultArray.Length);
        }

        /// <summary>
        /// AES解密
        /// </summary>
        /// <param name="str">需要解密的字符串</param>
        /// <param name="key">32解密密钥</param>
        /// <returns>解密后的字符串</returns>
        public static string Decrypt(string str, string key)
        {
            // Reverses Encrypt and needs the same key and settings. Malformed Base64 throws
            // FormatException, and a wrong key normally fails while the padding is removed.
            byte[] keyArray = System.Text.Encoding.UTF8.GetBytes(key);
            byte[] toDecryptArray = Convert.FromBase64String(str);

            RijndaelManaged rDel = new RijndaelManaged();
            rDel.Key = keyArray;
            rDel.Mode = System.Security.Cryptography.CipherMode.ECB;
            rDel.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
            rDel.IV = System.Text.Encoding.UTF8.GetBytes(Iv);
            ICryptoTransform cTransform = rDel.CreateDecryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(toDecryptArray, 0, toDecryptArray.Length);
            return System.Text.Encoding.UTF8.GetString(resultArray);
        }
    }
}
