using System.Runtime.InteropServices;
using OpenCvSharp;
using Plugin.Vision.Algorithm.OpenCv;
using Prism.Ioc;
using SDM.Vision.Models;

namespace Plugin.Vision.Algorithm.OpenCv.Tests;

/// <summary>The plug-in as the host joins it: the module registers into the Prism container, the tests resolve from it.</summary>
internal static class Plugin
{
    /// <summary>
    /// Every call builds a new container, so instances are shared only within one Load.
    /// </summary>
    public static ServiceCollectionContainer Load()
    {
        var container = new ServiceCollectionContainer();
        var module = new OpenCvAlgorithmModule();
        module.RegisterTypes(container);
        // RegisterTypes runs before OnInitialized, the order a Prism host uses.
        module.OnInitialized(container);
        return container;
    }

    public static T Resolve<T>() => Load().Resolve<T>();

    public static CapturedImage Image(Mat mat)
    {
        // The buffer is copied as one block, so the Mat must be continuous.
        var data = new byte[mat.Total() * mat.ElemSize()];
        Marshal.Copy(mat.Data, data, 0, data.Length);
        // Only 8-bit Mats fit. Three channels are taken as BGR, OpenCV's own order.
        var format = mat.Channels() == 1 ? VisionImagePixelFormat.Gray8 : VisionImagePixelFormat.Bgr24;
        return new CapturedImage { Data = data, Width = mat.Width, Height = mat.Height, Channels = mat.Channels(), BitsPerPixel = 8, PixelFormat = format };
    }

    /// <summary>A gray scene of filled shapes that no shift or turn maps onto itself.</summary>
    public static Mat Scene(int width = 320, int height = 240)
    {
        var scene = new Mat(height, width, MatType.CV_8UC1, Scalar.All(40));
        Cv2.Rectangle(scene, new Rect(120, 90, 70, 30), Scalar.All(220), -1);
        Cv2.Circle(scene, new Point(135, 140), 18, Scalar.All(160), -1);
        Cv2.FillConvexPoly(scene, new[] { new Point(175, 130), new Point(205, 165), new Point(165, 170) }, Scalar.All(110));
        Cv2.Line(scene, new Point(30, 30), new Point(80, 200), Scalar.All(250), 4);
        Cv2.Circle(scene, new Point(260, 60), 25, Scalar.All(190), -1);
        return scene;
    }
}
