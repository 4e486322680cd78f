using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace CoreLogic.Objects
{
    public class Camera
    {
        public readonly objectsCamera CameraObject;

        public Camera(objectsCamera cameraObject)
        {
            CameraObject = cameraObject;
        }

        /// <summary>
        /// Keeps the latest frame as "name.jpg" in the program's folder, replaced whole so that a
        /// reader never sees half a file.
        /// </summary>
        public void NewFrame(Bitmap frame)
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CameraObject.name + ".jpg");
            frame.Save(path + ".tmp", ImageFormat.Jpeg);
            if (File.Exists(path))
                File.Replace(path + ".tmp", path, null);
            else
                File.Move(path + ".tmp", path);
        }
    }
}
