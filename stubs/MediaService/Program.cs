// 替身：代替媒体文件服务。GET /file/get/{key} 返回文件夹 Root 下名为 key 的文件内容，没有该文件时返回 404。
// 启动：dotnet run --project stubs/MediaService -- --urls http://127.0.0.1:10110 --Root <文件夹>
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var root = Path.GetFullPath(app.Configuration["Root"] ?? Directory.GetCurrentDirectory());

app.MapGet("/file/get/{key}", (string key) =>
{
    var path = Path.GetFullPath(Path.Combine(root, key));
    return path.StartsWith(root, StringComparison.Ordinal) && File.Exists(path)
        ? Results.File(path, "application/octet-stream")
        : Results.NotFound();
});

app.Run();
