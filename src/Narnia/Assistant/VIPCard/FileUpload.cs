/*
 * Accepts an uploaded image through an Ajax web method, checks its size and file extension, reads
 * its bytes into memory and writes them to a file in the application's data folder named after the
 * caller's session ID, then returns that ID. Initialize registers the nested FileInfo argument
 * type with the context's validation before any upload is handled.
 */
using System;
using System.IO;
using System.Web;

using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Carpa.Web.Validation.Validators;

namespace Narnia.Assistant.VIPCard
{
    [NeedLogin()]
    public class FileUpload : Page
    {
        private string Extennames = "jpg,gif,jpeg";
        /// <summary>
        /// Upper limit in bytes: 80 * 1024 = 81920, so an 81920-byte file passes and 81921 bytes is
        /// refused.
        /// </summary>
        private int Size = 80 * 1024;

        public override void Initialize()
        {
            base.Initialize();
            Context.AddValidationType(typeof(FileInfo));

        }

        [WebMethod()]
        public object SaveData(FileInfo fileInfo)
        {
            HttpPostedFile singlefile = fileInfo.singlefile;
            int asize = singlefile.ContentLength;

            if (asize == 0)
            {
                throw new Exception("上传的文件不存在或没有内容");
            }

            if (asize > Size) { throw new Exception("上传的文件大小不能超过80K"); }

            string FileName = singlefile.FileName;
            //检查文件名
            string ext = FileName.Split('.')[singlefile.FileName.Split('.').Length - 1].ToLower();
            // The extension is the text after the last dot, lower-cased, e.g. "Card.Photo.JPG"
            // gives "jpg", and it must equal one entry of Extennames exactly.
            if (Array.IndexOf(Extennames.Split(','), ext) < 0)
            {
                throw new Exception("只能添加后缀名为“JPG、GIF、JPGE”的图片");
            }
            
            Stream fs = singlefile.InputStream;
            byte[] fileBytes;

            try
            {
                // The stream length is cast to int; the earlier size check keeps it at or below
                // 81920.
                int filelengthorigin = (int)fs.Length;            //先获取原始待版POST过来的附件的长度     
                fileBytes= new byte[filelengthorigin]; 
                fs.Read(fileBytes, 0, filelengthorigin); //读取提交的文件
            }
            finally
            {
                if (fs != null) { ((IDisposable)fs).Dispose(); }
            }

            string SessionID = Session.SessionID;
            // The path depends only on the session, so a later upload in the same session replaces
            // the earlier file, and the name ends in .jpeg whatever the uploaded extension was.
            string filepath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"data\" + SessionID + ".jpeg");

            if (!File.Exists(filepath)) 
            {
                using (File.Create(filepath))
                {
                }
            }

            using (FileStream fsstream = new FileStream(filepath, FileMode.Create))
            {
                fsstream.Write(fileBytes, 0, fileBytes.Length);        //最后将文件写到目标位置 
            }
            
            // The caller gets the session ID, which names the stored file.
            return SessionID;
        }

        public class FileInfo
        {
            public ulong cardid;

            [NotEmpty()]
            public HttpPostedFile singlefile;
        }
    }
}
