// Stand-in for the Unity engine: Application (screenshots, play state).
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>Size of the blank picture a screenshot writes, there being no renderer.</summary>
        internal const int ScreenshotWidth = 320;
        internal const int ScreenshotHeight = 180;

        public static bool isPlaying
        {
            get { return true; }
        }

        /// <summary>Writes a blank PNG of fixed size; a relative path is taken from the working folder.</summary>
        public static void CaptureScreenshot(string filename)
        {
            try
            {
                string path = Path.GetFullPath(filename);
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllBytes(path, Png.Encode(ScreenshotWidth, ScreenshotHeight, new Color[ScreenshotWidth * ScreenshotHeight]));
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
