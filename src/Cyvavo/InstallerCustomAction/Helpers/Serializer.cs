using System.IO;
using System.Runtime.Serialization.Json;
using System.Text.Json;

namespace Cyvavo.InstallerCustomAction.Helpers
{
    public class Serializer
    {
        /// <summary>
        /// Serialize data. 
        /// Create directory of filePath if does`nt exist. 
        /// Delete file if exists.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="data"></param>
        /// <param name="filePath"></param>
        public static void Serialize<T>(T data, string filePath)
        {
            // For a bare file name this is empty, which means the current directory, and nothing
            // is created.
            string hintDirectory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(hintDirectory) && !Directory.Exists(hintDirectory))
                Directory.CreateDirectory(hintDirectory);

            // File.OpenWrite does not truncate, so without the delete a shorter JSON would leave
            // old bytes at the end.
            if(File.Exists(filePath)) File.Delete(filePath);

            using (FileStream serializationFile = File.OpenWrite(filePath))
            {
                JsonSerializer.Serialize(serializationFile, data);
            }
        }


        /// <summary>
        /// Deserialize data from file to given T
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="path"></param>
        /// <returns></returns>
        public static T Deserialize<T>(string path)
        {
            using (FileStream deserializationFile = File.OpenRead(path))
            {
                return (T)JsonSerializer.Deserialize(deserializationFile, typeof(T));
            }
        }
    }
}
