/*
 * Saves objects to JSON files and loads them from JSON files or strings with Newtonsoft.Json. The
 * Try methods catch any exception and return its message, or null on success, while the other
 * methods let serializer and file exceptions reach the caller. The folder-and-file overloads join
 * the two parts with Path.Combine and pass the result to the single-path overloads.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace MicroscopeCommon.Utilities
{
    public class Json
    {
        public static string TrySaveToJsonFile(string folderName, string fileName, object objectToSave)
        {
            return TrySaveToJsonFile(Path.Combine(folderName, fileName), objectToSave);
        }

        public static void SaveToJsonFile(string folderName, string fileName, object objectToSave)
        {
            SaveToJsonFile(Path.Combine(folderName, fileName), objectToSave);
        }

        public static string TrySaveToJsonFile(string filePath, object objectToSave)
        {
            // Serialize object to JSON
            try
            {
                // Indented formatting writes the JSON over several lines with nested members
                // indented.
                string jsonString = JsonConvert.SerializeObject(objectToSave, Formatting.Indented);
                // WriteAllText creates the file or replaces its whole content; a missing folder
                // makes it throw, and that message is returned.
                File.WriteAllText(filePath, jsonString);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

            // Null is the success result, so callers test the return value for null before using
            // any error text.
            return null;
        }

        public static void SaveToJsonFile(string filePath, object objectToSave)
        {
            // Serialize object to JSON            
            string jsonString = JsonConvert.SerializeObject(objectToSave, Formatting.Indented);
            File.WriteAllText(filePath, jsonString);
        }

        public static string TryLoadFromJsonFile<T>(string folderName, string fileName, out T loadedObject) where T :class
        {
            return TryLoadFromJsonFile(Path.Combine(folderName, fileName), out loadedObject);
        }

        public static T LoadFromJsonFile<T>(string folderName, string fileName)
        {
            return LoadFromJsonFile<T>(Path.Combine(folderName, fileName));
        }

        /// <summary>
        /// T must be a reference type because the out value is set to null when reading or parsing
        /// fails.
        /// </summary>
        public static string TryLoadFromJsonFile<T>(string filePath, out T loadedObject) where T : class
        {
            // Open and deserialize JSON file     
            try
            {
                string jsonString = File.ReadAllText(filePath);
                // Success does not promise a non-null object: JSON text that is just null
                // deserializes to null while the method still returns null.
                loadedObject = JsonConvert.DeserializeObject<T>(jsonString);
            }
            catch (Exception ex)
            {
                loadedObject = null;
                return ex.Message;
            }       
            
            return null;
        }

        /// <summary>
        /// Without the class constraint this overload also loads value types, and any exception
        /// goes to the caller.
        /// </summary>
        public static T LoadFromJsonFile<T>(string filePath)
        {
            // Open and deserialize JSON file     
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(filePath));
        }

        public static string TryLoadFromJsonString<T>(string jsonString, out T loadedObject) where T : class
        {
            // Open and deserialize JSON string     
            try
            {                
                loadedObject = JsonConvert.DeserializeObject<T>(jsonString);
                return null;
            }
            catch (Exception ex)
            {
                loadedObject = null;
                return ex.Message;
            }
        }

        public static T LoadFromJsonString<T>(string jsonString)
        {
            // Open and deserialize JSON file     
            return JsonConvert.DeserializeObject<T>(jsonString);
        }
    }
}
