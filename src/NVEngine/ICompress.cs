/*
 * Declares one method that takes a StringWriter and returns a string.
 */
using System.IO;

namespace NVEngine
{
    /// <summary>
    /// 加压接口
    /// </summary>
    public interface ICompress
    {
        string Compress(StringWriter vltWriter);
    }
}
