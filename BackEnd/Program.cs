/*
 * Builds and runs the web host: services are registered first, then the app is built, its
 * middleware is added in request order and its controllers are mapped before the platform's run
 * loop starts.
 */
using BackEnd;
using Microsoft.AspNetCore.OData;
using Microsoft.Extensions.Options;
using Microsoft.OpenApi.Models;
using Platform.Asp;
using Platform.Asp.Authentication.Basic;
using Platform.Asp.OpenApi;
using Platform.Asp.RequestLogger;
using Platform.Asp.Swagger;
using Platform.Edm;
using Platform.Hosting;
using Platform.OpenData.Server;
using Platform.ServerSentEvents;
using Platform.ServerSentEvents.Proxy;
using Platform.Logging.Remote;
using Platform.MessageBus.Asp;

var builder = PlatformWebApplication.CreateBuilder(typeof(Program).Assembly);
builder.Host.AddModules();
builder.Services.AddWebSocketsMessageBusServer();
IWebHostBuilderExtensionsKestrel.UseKestrel(builder.WebHost);
builder.Services.AddControllers().AddLoggingApi();
// Basic becomes the default scheme, so the Basic credentials on each request are checked by
// BasicAuthenticationService.
builder.Services.AddAuthentication(BasicAuthenticationDefaults.AuthenticationScheme).AddBasic<BasicAuthenticationService>();
builder.Services.AddAuthorization(options => options.AddPolicy("LoggingPolicy", policy => policy.RequireAuthenticatedUser()));
builder.Services.AddSwaggerGen(options =>
{
    // Two Swagger documents, named v1 and Logging, whose JSON the UI at swagger/api reads below.
    options.SwaggerDoc("v1", new OpenApiInfo { Title = "BackEnd", Version = "v1" });
    options.SwaggerDoc("Logging", new OpenApiInfo { Title = "BackEnd logging", Version = "v1" });
    options.IncludeXmlComments(typeof(Program).Assembly);
    options.OperationFilter<OpenApiAuthorizeOperationFilter>();
    options.OperationFilter<OpenApiExceptionOperationFilter>();
    options.OperationFilter<SwaggerLoggingOperationFilter>();
    options.OperationFilter<SwaggerODataQueryOptionsOperationFilter>();
});
// OData (Platform.OpenData.Server): each model builder's model at odata/{Route}, with its batch handler.
builder.Services.AddControllers().AddPlatformOData(options => options.EnableQueryFeatures(100));
// The configure callback runs when ODataOptions is first resolved, after the model services are
// registered, so each IEdmServerModelService adds a route, e.g. BackEndBuilder's v1 at odata/v1.
builder.Services.AddOptions<ODataOptions>().Configure<IEnumerable<IEdmServerModelService>>((options, models) =>
{
    foreach (var model in models)
        options.AddRouteComponents($"odata/{model.Route}", model.Model, model.ConfigureServices);
});
builder.Services.AddServerSentEventsProxy();
var app = builder.BuildPlatform();
app.UseRequestLogging();
app.UseAuthentication();
app.UseServerSentEventsServer();
app.UseRemoteLogging();
// WebSocket support comes before the message bus server so that its upgrade requests are accepted.
app.UseWebSockets();
app.UseWebSocketsMessageBusServer();
// OData batching precedes routing, and authorization sits between routing and MapControllers, the
// order ASP.NET Core needs.
app.UseODataBatching();
app.UseRouting();
app.UseAuthorization();
app.UseSwagger();
// The API and logging documents' UI; /swagger is the OData models' (UseSwaggerOpenData).
app.UseSwaggerUI(options =>
{
    options.RoutePrefix = "swagger/api";
    options.SwaggerEndpoint("/swagger/v1/swagger.json", "BackEnd");
    options.SwaggerEndpoint("/swagger/Logging/swagger.json", "Logging");
});
app.UseSwaggerOpenData();
app.MapControllers();
await app.RunPlatformAsync(CancellationToken.None);
