using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System.Net.Http;
using System.Net.Sockets;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Compression;
using System.Collections.Concurrent;

namespace EvsaLin;

public class Ellipse2 : Border
{
    public IBrush Fill
    {
        get => Background;
        set => Background = value;
    }

    public Ellipse2()
    {
        Width = 10;
        Height = 10;
        CornerRadius = new CornerRadius(5);
        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
    }
}
