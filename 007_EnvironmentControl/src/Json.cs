using Newtonsoft.Json;
using System;
using System.IO;

namespace EnvironmentControl
{
    /// <summary>
    /// Class presenting json serializer/deserializer to/from JSON file.
    /// </summary>
    public class Json
    {
        /// <summary>
        /// Serialize specified object to json file. 
        /// </summary>
        /// <param name="folderName">Folder where file is saved.</param>
        /// <param name="fileName">Name of file.</param>
        /// <param name="objectToSave">Object to save as json.</param>
        /// <returns>Returns error message if something goes wrong.</returns>
        public static string TrySaveToJsonFile(string folderName, string fileName, object objectToSave)
        {
            return TrySaveToJsonFile(Path.Combine(folderName, fileName), objectToSave);
        }

        /// <summary>
        /// Serialize specified object to json file. 
        /// </summary>
        /// <param name="folderName">Folder where file is saved.</param>
        /// <param name="fileName">Name of file.</param>
        /// <param name="objectToSave">Object to save as json.</param>
        public static void SaveToJsonFile(string folderName, string fileName, object objectToSave)
        {
            SaveToJsonFile(Path.Combine(folderName, fileName), objectToSave);
        }

        /// <summary>
        /// Serialize specified object to json file. 
        /// </summary>
        /// <param name="filePath">File path.</param>
        /// <param name="objectToSave">Object to save as json.</param>
        /// <returns>Returns error message if something goes wrong.</returns>
        public static string TrySaveToJsonFile(string filePath, object objectToSave)
        {
            // Any exception from serializing or writing becomes the returned message; the caller
            // gets null on success.
            try
            {
                string json = JsonConvert.SerializeObject(objectToSave, Formatting.Indented);
                File.WriteAllText(filePath, json);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return null;
        }

        /// <summary>
        /// Serialize specified object to json file. 
        /// </summary>
        /// <param name="filePath">File path.</param>
        /// <param name="objectToSave">Object to save as json.</param>
        public static void SaveToJsonFile(string filePath, object objectToSave)
        {
            // Unlike the Try version, this lets exceptions reach the caller.
            string json = JsonConvert.SerializeObject(objectToSave, Formatting.Indented);
            File.WriteAllText(filePath, json);
        }


        /// <summary>
        /// Deserializes object of type specified with generic argument from json file.
        /// </summary>
        /// <typeparam name="T">Type tof deserialized object.</typeparam>
        /// <param name="folderName">Folder where file is located.</param>
        /// <param name="fileName">Name of file.</param>
        /// <param name="loadedObject">Deserialized object loaded from file. Is null if exception is thrown.</param>
        /// <returns>Returns error message if exception is thrown.</returns>
        public static string TryLoadFromJsonFile<T>(string folderName, string fileName, out T loadedObject) where T : class
        {
            return TryLoadFromJsonFile(Path.Combine(folderName, fileName), out loadedObject);
        }

        public static T LoadFromJsonFile<T>(string folderName, string fileName)
        {
            return LoadFromJsonFile<T>(Path.Combine(folderName, fileName));
        }

        /// <summary>
        /// Deserializes object of type specified with generic argument from json file.
        /// </summary>
        /// <typeparam name="T">Type tof deserialized object.</typeparam>
        /// <param name="filePath">File path.</param>
        /// <returns>Returns error message</returns>
        /// <param name="loadedObject">Deserialized object loaded from file. Is null if exception is thrown.</param>
        public static string TryLoadFromJsonFile<T>(string filePath, out T loadedObject) where T : class
        {
            // On failure loadedObject is null and the message is returned. A successful read of
            // the JSON text "null" also gives null with no message.
            try
            {
                string json = File.ReadAllText(filePath);
                loadedObject = JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception ex)
            {
                loadedObject = null;
                return ex.Message;
            }
            return null;
        }

        /// <summary>
        /// Deserializes object of type specified with generic argument from json file.
        /// </summary>
        /// <typeparam name="T">Type of deserialized object.</typeparam>
        /// <param name="filePath">File path.</param>
        /// <returns>Dserialized object.</returns>
        public static T LoadFromJsonFile<T>(string filePath)
        {
            // Throws on a missing file, bad JSON or a missing JsonRequired field.
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(filePath));
        }

        /// <summary>
        /// Parses from text rather than a file, with the same null-and-message contract.
        /// </summary>
        public static string TryLoadFromJsonString<T>(string jsonString, out T loadedObject) where T : class
        {
            try
            {
                loadedObject = JsonConvert.DeserializeObject<T>(jsonString);
                return null;
            }
            catch (Exception e)
            {
                loadedObject = null;
                return e.Message;
            }
        }

        public static T LoadFromJsonString<T>(string jsonString)
        {
            return JsonConvert.DeserializeObject<T>(jsonString);
        }
    }
}
