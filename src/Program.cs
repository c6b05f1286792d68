/*
 * Starts the service as an HTTPS web host that can also run as a Windows service. It serves the
 * API controllers, Swagger, the static front-end files and a /ws WebSocket endpoint on port 5005,
 * using a single shared WebSocketHandler. It also registers a named HttpClient aimed back at the
 * same host. Unknown extensionless, non-API paths fall back to index.html for client-side routing.
 * The middleware order matters: the fallback sits ahead of the static-file middleware, so the
 * request it rewrites is served by that middleware on its second pass.
 */
using DeviceSearchUtility;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Hosting.WindowsServices;

internal class Program
{

    private static void Main(string[] args)
    {
        //For all .NET applications using HTTPS, configure TLS
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls
                                                        | System.Net.SecurityProtocolType.Tls11
                                                        | System.Net.SecurityProtocolType.Tls12;
        System.Net.ServicePointManager.Expect100Continue = true;

        var options = new WebApplicationOptions
        {
            ContentRootPath = WindowsServiceHelpers.IsWindowsService()
                ? AppContext.BaseDirectory : default,
            Args = args
        };
        var builder = WebApplication.CreateBuilder(options);
        
        builder.Host.UseWindowsService();

        builder.WebHost.ConfigureKestrel(o => {
            // HTTPS on every IPv4 interface, port 5005, with the certificate in device.pfx.
            o.Listen(System.Net.IPAddress.Any, 5005, listenOptions =>
            {
                listenOptions.UseHttps("device.pfx", "<pfx-password>");
            });
        });

        builder.Services.AddControllers(options =>
        {
            // Non-nullable reference properties in request models are not treated as implicitly
            // required, so missing fields bind as null instead of failing validation.
            options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;
        });

        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddSwaggerGen(options =>
        {
            // Full type names keep schema ids distinct for nested classes that share a short name.
            options.CustomSchemaIds(type => type.ToString());
        });

        builder.Services.Configure<FormOptions>(x =>
        {
            x.ValueLengthLimit = int.MaxValue;
            x.MultipartBodyLengthLimit = int.MaxValue;
            x.MultipartHeadersLengthLimit = int.MaxValue;
        });

        builder.Services.AddDirectoryBrowser();

        // Named client that calls back into this same server, with a two-minute timeout.
        builder.Services.AddHttpClient("DSU-G2", c =>
        {
            c.BaseAddress = new Uri("https://localhost:5005/");
            c.Timeout = new TimeSpan(0, 2, 0);
        })
        .ConfigurePrimaryHttpMessageHandler(h =>
        {
            var handler = new HttpClientHandler();
            handler.ClientCertificateOptions = System.Net.Http.ClientCertificateOption.Manual;
#pragma warning disable CA5359 // Do Not Disable Certificate Validation
            handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
#pragma warning restore CA5359 // Do Not Disable Certificate Validation

            // Set a custom certificate validation callback function: a valid certificate, or the device.pfx one that this program serves
            var deviceCertificate = System.Security.Cryptography.X509Certificates.X509CertificateLoader
                .LoadPkcs12FromFile(Path.Combine(builder.Environment.ContentRootPath, "device.pfx"), "<pfx-password>").RawData;
            // This replaces the callback assigned above. A server certificate is accepted when it
            // has no policy errors, or when its raw bytes match device.pfx, which this host
            // presents itself.
            handler.ServerCertificateCustomValidationCallback = (httpRequestMessage, cert, certChain, policyErrors) =>
            {
                return policyErrors == System.Net.Security.SslPolicyErrors.None
                    || cert?.RawData.SequenceEqual(deviceCertificate) == true;
            };

            return handler;
        });

        //Add WebSocket Handler
        builder.Services.AddSingleton<WebSocketHandler>();
    

        var app = builder.Build();

        if (app.Environment.IsDevelopment())
        {
            app.UseDeveloperExceptionPage();
        }
        else
        {
            app.UseExceptionHandler("/Error");
            app.UseHsts();
        }

        app.UseSwagger();
        app.UseSwaggerUI();

        WebSocketOptions webSocketOptions = new WebSocketOptions
        {
            KeepAliveInterval = TimeSpan.FromSeconds(120)
        };


        app.UseWebSockets(webSocketOptions);
        app.UseHttpsRedirection();

        var defaultFilesOptions = new DefaultFilesOptions();
        defaultFilesOptions.DefaultFileNames.Clear();
        defaultFilesOptions.DefaultFileNames.Add("index.html");

        // After the rest of the pipeline runs, a 404 for a path with no extension outside /api,
        // such as /devices, is rewritten to /index.html with status 200 and run through the
        // pipeline again.
        app.Use(async (context, next) =>
        {
            await next();

            if (context.Response.StatusCode == 404
                && !Path.HasExtension(context.Request.Path.Value)
                && !context.Request.Path.Value.StartsWith("/api"))
            {
                context.Request.Path = "/index.html";
                context.Response.StatusCode = 200;
                await next();
            }
        });

        // Gives AboutController the web root, which it uses to locate assets/verinfo.
        Selmeria.Device.Job.Setting.wwwrootPath = builder.Environment.WebRootPath;

        app.UseDefaultFiles(defaultFilesOptions);

        FileExtensionContentTypeProvider provider = new FileExtensionContentTypeProvider();
        // The static-file middleware does not serve extensions it has no MIME type for, so these
        // four are mapped to a generic binary type.
        provider.Mappings[".ini"] = "application/octet-stream";
        provider.Mappings[".dat"] = "application/octet-stream";
        provider.Mappings[".cfg"] = "application/octet-stream";
        provider.Mappings[".dec"] = "application/octet-stream";

        app.UseStaticFiles(new StaticFileOptions
        {
            ContentTypeProvider = provider
        });

        app.UseRouting();
        app.UseAuthentication();
        app.UseAuthorization();

        app.MapDefaultControllerRoute();
        // Every /ws request is handed to the one registered WebSocketHandler, which holds the
        // connection until the client closes it.
        app.Map("/ws", async context =>
            await context.RequestServices.GetRequiredService<WebSocketHandler>()
                .ProcessWebSocket(await context.WebSockets.AcceptWebSocketAsync()));
        app.Run();
    }
}
