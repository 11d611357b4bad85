/*
 * Thin helpers over JavaScriptSerializer. Encode and Decode raise the length limit to 8 MiB. The
 * other methods read the loosely typed dictionaries that decoding produces, and they return null
 * or a fallback when an object or key is absent.
 */
namespace Galrazo
{
    using System;
    using System.Collections.Generic;
    using System.Web.Script.Serialization;

    public static class Json
    {
        public static string Encode(object value) { return new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 }.Serialize(value); }
        public static T Decode<T>(string value) { return new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 }.Deserialize<T>(value); }
        public static Dictionary<string,object> Obj(object value) { return value as Dictionary<string,object>; }
        public static object Get(Dictionary<string,object> obj, string key) { return obj != null && obj.ContainsKey(key) ? obj[key] : null; }
        public static double Num(Dictionary<string,object> obj, string key, double fallback=0) { var v=Get(obj,key); return v == null ? fallback : Convert.ToDouble(v); }
        public static string Str(Dictionary<string,object> obj, string key, string fallback="") { var v=Get(obj,key); return v == null ? fallback : Convert.ToString(v); }
    }
}
