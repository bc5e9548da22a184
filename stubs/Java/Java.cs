// Stand-in for the Java types of Xamarin.Android (Java.Lang, Java.IO, Java.Util, Java.Sql) that the app
// uses. Android is not here: this is a plain stand-in with only the members the app calls.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Java.Lang
{
    /// <summary>
    /// Base of every Java-backed object. Disposing only marks the object released.
    /// </summary>
    public class Object : Android.Runtime.IJavaObject
    {
        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            AbsolutePath = System.IO.Path.GetFullPath(path);
        }

        public string AbsolutePath { get; }

        public bool SetReadable(bool readable, bool ownerOnly)
        {
            return System.IO.File.Exists(AbsolutePath) || System.IO.Directory.Exists(AbsolutePath);
        }
    }
}

namespace Java.Util
{
    /// <summary>
    /// A language with an optional country; ToString gives Java's form ("en", "en_US").
    /// </summary>
    public class Locale : Java.Lang.Object
    {
        static readonly Locale[] available =
        {
            new Locale("de"), new Locale("de", "DE"), new Locale("en"), new Locale("en", "GB"),
            new Locale("en", "US"), new Locale("es"), new Locale("es", "ES"), new Locale("fr"),
            new Locale("fr", "FR"), new Locale("it"), new Locale("it", "IT")
        };

        public Locale(string language, string country = "")
        {
            Language = language;
            Country = country;
        }

        public string Language { get; }
        public string Country { get; }

        public static Locale Default { get; } = new Locale("en", "US");
        public static Locale Us { get; } = new Locale("en", "US");

        public string DisplayName
        {
            get { return CultureInfo.GetCultureInfo(Country == "" ? Language : Language + "-" + Country).EnglishName; }
        }

        public static Locale[] GetAvailableLocales()
        {
            return (Locale[])available.Clone();
        }

        public override string ToString()
        {
            return Country == "" ? Language : Language + "_" + Country;
        }
    }
}

namespace Java.Sql
{
    /// <summary>
    /// Only imported by the app, never used.
    /// </summary>
    public class Timestamp : Java.Lang.Object
    {
    }
}
