// Stand-in for the launcher's file and status server (the game's own server is not rebuilt).
// Serves /api/status and /client/{name}.zip, zipping the folder {files}/{name} when asked.
// Settings from the command line: --urls (default http://127.0.0.1:80), --online, --max, --files.
using System.IO;
using System.IO.Compression;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace HerobrineLauncher.Stubs
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:80");
            int online = builder.Configuration.GetValue<int>("online", 0);
            int max = builder.Configuration.GetValue<int>("max", 20);
            string filesDir = builder.Configuration["files"] ?? Path.Combine(builder.Environment.ContentRootPath, "..", "files");

            WebApplication app = builder.Build();

            app.MapGet("/api/status", () => Results.Json(new
            {
                online = true,
                version = "1.20.4",
                players = new { online = online, max = max }
            }));

            app.MapGet("/client/{name}.zip", (string name) =>
            {
                string dir = Path.Combine(filesDir, name);
                if (!Directory.Exists(dir))
                    return Results.NotFound();

                MemoryStream zip = new MemoryStream();
                ZipFile.CreateFromDirectory(dir, zip);
                zip.Position = 0;
                return Results.File(zip, "application/zip", name + ".zip");
            });

            app.Run();
        }
    }
}
