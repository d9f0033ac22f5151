/*
 * Compares two files byte by byte, with the paths given to the constructor, and deletes single
 * files. FileCompare returns 0 only when both files exist, open for reading, have the same length
 * and every byte matches. Any other outcome, including an exception, returns -1.
 */
using System;
using System.IO;

namespace TN33Uninstaller
{
    class FileComp
    {
        private FileStream fileSt_1;
        private FileStream fileSt_2;
        private string file_1;
        private string file_2;
        private int i_1;
        private int i_2;

        public FileComp(string FilePath1, string FilePath2)
        {
            file_1 = FilePath1;
            file_2 = FilePath2;
        }

        /// <summary>
        /// Returns true only when the file existed and was deleted; a missing file gives false, and
        /// an exception gives false after its message is written to the console.
        /// </summary>
        public bool DeleteOEMFile(string delFile)
        {
            bool flg = false;

            try
            {
                if (File.Exists(delFile))
                {
                    File.Delete(delFile);
                    flg = true;
                }
                else
                {
                    flg = false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("OEM Delete Error:" + ex.Message);
            }
            return flg;

        }

        /// <summary>
        /// Existence is checked before the files are opened, and files of different lengths return
        /// -1 before any byte is read.
        /// </summary>
        public int FileCompare()
        {
            int retCode = 0;

            // ファイル存在チェック
            if (!File.Exists(file_1))
            {

                retCode = -1;
                return retCode;
            }

            if (!File.Exists(file_2))
            {
                retCode = -1;
                return retCode;
            }

            try
            {
                // ファイルを開く・既定モードの FileShare.Read でオープンになる
                fileSt_1 = new FileStream(file_1, FileMode.Open, FileAccess.Read);
                fileSt_2 = new FileStream(file_2, FileMode.Open, FileAccess.Read);

                // ファイルサイズチェック
                if (fileSt_1.Length != fileSt_2.Length)
                {
                    retCode = -1;
                    Console.WriteLine("ファイルサイズ:[" +
                        fileSt_1.Name + "]" + fileSt_1.Length + "\n" +
                        fileSt_2.Name + "]" + fileSt_2.Length);

                    return retCode;

                }

                // 最後まで比較
                while (true)
                {
                    // １バイト読む
                    i_1 = fileSt_1.ReadByte();
                    i_2 = fileSt_2.ReadByte();

                    // 終了判定
                    if (i_1 != i_2)
                    {
                        retCode = -1;
                        break;
                    }

                    if (i_1 == -1 | i_2 == -1)
                        break;
                }

                fileSt_1.Close();
                fileSt_2.Close();
                Console.WriteLine("内容比較:" + retCode);
            }
            catch (Exception ex)
            {
                Console.WriteLine("FileComp Error:" + ex.Message);
                retCode = -1;
            }
            return retCode;
        }

    }
}
