using BackEnd;
using Microsoft.OpenApi.Models;
using Platform.Asp;
using Platform.Asp.Authentication.Basic;
using Platform.Asp.OpenApi;
using Platform.Asp.RequestLogger;
using Platform.Asp.Swagger;
using Platform.Hosting;
using Platform.ServerSentEvents;
using Platform.ServerSentEvents.Proxy;
using Platform.Logging.Remote;
using Platform.MessageBus.Asp;

var builder = PlatformWebApplication.CreateBuilder(typeof(Program).Assembly);
builder.Host.AddModules();
builder.Services.AddWebSocketsMessageBusServer();
IWebHostBuilderExtensionsKestrel.UseKestrel(builder.WebHost);
builder.Services.AddControllers().AddLoggingApi();
builder.Services.AddAuthentication(BasicAuthenticationDefaults.AuthenticationScheme).AddBasic<BasicAuthenticationService>();
builder.Services.AddAuthorization(options => options.AddPolicy("LoggingPolicy", policy => policy.RequireAuthenticatedUser()));
builder.Services.AddSwaggerGen(options =>
{
    options.SwaggerDoc("v1", new OpenApiInfo { Title = "BackEnd", Version = "v1" });
    options.SwaggerDoc("Logging", new OpenApiInfo { Title = "BackEnd logging", Version = "v1" });
    options.IncludeXmlComments(typeof(Program).Assembly);
    options.OperationFilter<OpenApiAuthorizeOperationFilter>();
    options.OperationFilter<OpenApiExceptionOperationFilter>();
    options.OperationFilter<SwaggerLoggingOperationFilter>();
    options.OperationFilter<SwaggerODataQueryOptionsOperationFilter>();
});
builder.Services.AddServerSentEventsProxy();
var app = builder.BuildPlatform();
app.UseRequestLogging();
app.UseAuthentication();
app.UseServerSentEventsServer();
app.UseRemoteLogging();
app.UseWebSockets();
app.UseWebSocketsMessageBusServer();
app.UseAuthorization();
app.UseSwagger();
app.UseSwaggerUI(options =>
{
    options.SwaggerEndpoint("/swagger/v1/swagger.json", "BackEnd");
    options.SwaggerEndpoint("/swagger/Logging/swagger.json", "Logging");
});
app.MapControllers();
await app.RunPlatformAsync(CancellationToken.None);
