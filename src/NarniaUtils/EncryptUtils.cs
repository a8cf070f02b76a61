using System;
using System.Security.Cryptography;
using System.Text;

namespace NarniaUtils
{
    /// <summary>
    /// 加密工具：调用签名用的 MD5，直接登录参数的 RSA 解密
    /// </summary>
    public static class EncryptUtils
    {
        /// <summary>
        /// UTF-8 文本的 MD5，32 位小写十六进制
        /// </summary>
        public static string MD5(string text)
        {
            return Carpa.Common.StringUtils.MD5(text);
        }

        /// <summary>
        /// 用 XML 格式的 RSA 私钥解密 Base64 密文，得到 UTF-8 文本
        /// </summary>
        public static string RSADecrypt(string base64Text, string privateKeyXml)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(privateKeyXml);
                return Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(base64Text), false));
            }
        }
    }
}
