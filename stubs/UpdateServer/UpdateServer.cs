// Stand-in for the game's update server: serves a folder as static files on 127.0.0.1 (every
// file type, Range honoured). It takes proxy-form request lines, so HTTP_PROXY=http://127.0.0.1:PORT
// points the client's fixed http://updates.example/ addresses at it.
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

public static class UpdateServer
{
    /// <summary>usage: UpdateServer FOLDER PORT</summary>
    public static void Main(string[] args)
    {
        Start(args[0], int.Parse(args[1])).WaitForShutdown();
    }

    public static WebApplication Start(string folder, int port)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        WebApplication app = builder.Build();
        app.Urls.Add("http://127.0.0.1:" + port);
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.GetFullPath(folder)),
            ServeUnknownFileTypes = true,
        });
        app.StartAsync().Wait();
        return app;
    }
}
