/*
 * Android implementation of IHtmlFiles that resolves page files from the app's bundled assets
 * folder.
 */
using System.IO;
using Android.App;
using Android.Content;
using Xamarin.Forms;
using Theatre;


[assembly: Xamarin.Forms.Dependency(typeof(HtmlFiles))]
namespace Theatre
{
    public class HtmlFiles:IHtmlFiles
    {
        public string GetBaseUrl()
        {
            return "file:///android_asset/";
        }

        public string GetFileContent(string fileName)
        {
            Context context = Android.App.Application.Context;
            try
            {
                using (StreamReader sr = new StreamReader(context.Assets.Open(fileName)))
                {
                    return sr.ReadToEnd();
                }
            }
            catch
            {
                // Any failure to open or read turns into this text instead of an exception, so
                // callers get it as ordinary content, for example "Missing File: help.html".
                return "Missing File: " + fileName;
            }
        }


    }
}
