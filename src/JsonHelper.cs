using System;
using UnityEngine;

public class JsonHelper
{
    public static T[] getJsonArray<T>(string json)
    {
        // If the file is empty or contains only whitespace, return an empty array
        if (string.IsNullOrWhiteSpace(json))
        {
            return new T[0];
        }

        // Wrap the JSON in a structure compatible with JsonUtility and return the deserialized array
        Wrapper<T> wrapper = UnityEngine.JsonUtility.FromJson<Wrapper<T>>("{\"array\":" + json + "}");
        return wrapper?.array ?? new T[0];
    }

    public static string ToJson<T>(T[] array, bool prettyPrint = false)
    {
        Wrapper<T> wrapper = new Wrapper<T>();
        wrapper.array = array;
        string json = UnityEngine.JsonUtility.ToJson(wrapper, prettyPrint);
        // Removes the wrapper again: the text after the first colon, with all trailing closing
        // braces trimmed.
        json = json.Substring(json.IndexOf(':') + 1);
        json = json.TrimEnd('}');
        return json;
    }

    [Serializable]
    private class Wrapper<T>
    {
        public T[] array;
    }
}
