/*
 * Stand-in for the tool SDK's service (Dalnonix.Opal.Tools): registers tool classes, describes them at
 * GET /discovery, and runs them at POST /tools/{name} and their callbacks at
 * POST /tools/{name}/callbacks/{method}. Tool classes come from DI; parameters bind case-insensitively
 * from the body's "parameters" object and are checked with DataAnnotations.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Dalnonix.Opal.Tools;

public sealed record OpalToolDescriptor(
    string Name,
    string Description,
    Type ToolType,
    MethodInfo Method,
    OpalAuthorizationAttribute? Authorization,
    IReadOnlyDictionary<string, MethodInfo> Callbacks);

public static class OpalToolServiceExtensions
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter(), new BooleanFromStringConverter() }
    };

    public static IServiceCollection AddOpalToolService(this IServiceCollection services)
    {
        services.AddHttpContextAccessor();
        return services;
    }

    /// <summary>Registers each [OpalTool] method of the class as a tool, and the class itself with DI.</summary>
    public static IServiceCollection AddOpalTool(this IServiceCollection services, Type toolType)
    {
        const BindingFlags Members = BindingFlags.Public | BindingFlags.Instance;
        var callbacks = toolType.GetMethods(Members)
            .Where(m => m.GetCustomAttribute<OpalToolCallbackAttribute>() is not null)
            .ToDictionary(m => m.Name, StringComparer.OrdinalIgnoreCase);
        foreach (var method in toolType.GetMethods(Members))
        {
            if (method.GetCustomAttribute<OpalToolAttribute>() is not { } tool)
            {
                continue;
            }

            services.AddSingleton(new OpalToolDescriptor(
                tool.Name ?? method.Name,
                method.GetCustomAttribute<DescriptionAttribute>()?.Description ?? "",
                toolType,
                method,
                method.GetCustomAttribute<OpalAuthorizationAttribute>(),
                callbacks));
        }

        services.AddTransient(toolType);
        return services;
    }

    public static IEndpointRouteBuilder MapOpalTools(this IEndpointRouteBuilder app)
    {
        app.MapGet("/discovery", (IEnumerable<OpalToolDescriptor> tools) =>
            Results.Json(new { functions = tools.Select(Describe) }, Json));
        app.MapPost("/tools/{name}", (string name, HttpContext http, IEnumerable<OpalToolDescriptor> tools) =>
            Find(tools, name) is { } tool
                ? RunAsync(http, tool, tool.Method, new OpalToolContext { HttpContext = http })
                : Task.FromResult(Results.Problem($"No tool named '{name}'.", statusCode: 404)));
        app.MapPost("/tools/{name}/callbacks/{method}", (string name, string method, HttpContext http, IEnumerable<OpalToolDescriptor> tools) =>
            Find(tools, name) is { } tool && tool.Callbacks.TryGetValue(method, out var callback)
                ? RunAsync(http, tool, callback, new OpalCallbackContext { HttpContext = http })
                : Task.FromResult(Results.Problem($"No callback '{method}' on tool '{name}'.", statusCode: 404)));
        return app;
    }

    private static OpalToolDescriptor? Find(IEnumerable<OpalToolDescriptor> tools, string name) =>
        tools.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

    private static object Describe(OpalToolDescriptor tool) => new
    {
        name = tool.Name,
        description = tool.Description,
        parameters = ParameterType(tool.Method) is { } type ? DescribeParameters(type) : [],
        endpoint = $"/tools/{tool.Name}",
        http_method = "POST",
        auth_requirements = tool.Authorization is { } auth
            ? new[] { new { provider = auth.Provider, scope_bundle = auth.ScopeBundle, required = auth.Required } }
            : []
    };

    private static object[] DescribeParameters(Type type) =>
    [
        .. type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanWrite && p.SetMethod!.IsPublic && p.GetCustomAttribute<JsonIgnoreAttribute>() is null)
            .Select(p => new
            {
                name = JsonNamingPolicy.CamelCase.ConvertName(p.Name),
                type = JsonType(p.PropertyType),
                description = p.GetCustomAttribute<DescriptionAttribute>()?.Description ?? "",
                required = p.GetCustomAttribute<RequiredAttribute>() is not null
                    || p.GetCustomAttribute<RequiredMemberAttribute>() is not null
            })
    ];

    private static string JsonType(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (type == typeof(string) || type.IsEnum || type.GetCustomAttribute<JsonConverterAttribute>() is not null)
        {
            return "string";
        }

        if (type == typeof(bool))
        {
            return "boolean";
        }

        if (type == typeof(int) || type == typeof(long) || type == typeof(short))
        {
            return "integer";
        }

        if (type == typeof(decimal) || type == typeof(double) || type == typeof(float))
        {
            return "number";
        }

        if (type.IsAssignableTo(typeof(System.Collections.IDictionary)))
        {
            return "object";
        }

        return type.IsAssignableTo(typeof(System.Collections.IEnumerable)) ? "array" : "object";
    }

    private static Type? ParameterType(MethodInfo method) =>
        method.GetParameters().Select(p => p.ParameterType)
            .FirstOrDefault(t => !t.IsAssignableTo(typeof(OpalToolContext)) && t != typeof(CancellationToken));

    private static async Task<IResult> RunAsync(HttpContext http, OpalToolDescriptor tool, MethodInfo method, OpalToolContext context)
    {
        object? parameters = null;
        if (ParameterType(method) is { } type)
        {
            try
            {
                using var body = await JsonDocument.ParseAsync(http.Request.Body, default, http.RequestAborted);
                var values = body.RootElement.TryGetProperty("parameters", out var p) && p.ValueKind == JsonValueKind.Object
                    ? p.GetRawText()
                    : "{}";
                parameters = JsonSerializer.Deserialize(values, type, Json);
            }
            catch (Exception ex) when (ex is JsonException or FormatException or NotSupportedException)
            {
                return Results.Problem(ex.Message, statusCode: 400, title: "Invalid parameters");
            }

            var errors = new List<ValidationResult>();
            if (!Validator.TryValidateObject(parameters!, new ValidationContext(parameters!), errors, validateAllProperties: true))
            {
                return Results.Problem(string.Join(" ", errors.Select(e => e.ErrorMessage)), statusCode: 400, title: "Invalid parameters");
            }
        }

        var instance = http.RequestServices.GetRequiredService(tool.ToolType);
        var arguments = method.GetParameters().Select(p =>
            p.ParameterType.IsInstanceOfType(context) ? context
            : p.ParameterType == typeof(CancellationToken) ? http.RequestAborted
            : parameters).ToArray();
        object? result;
        try
        {
            result = method.Invoke(instance, arguments);
            if (result is Task task)
            {
                await task;
                result = task.GetType().GetProperty("Result")?.GetValue(task);
            }
        }
        catch (Exception ex)
        {
            var error = (ex as TargetInvocationException)?.InnerException ?? ex;
            return Results.Problem(error.Message, statusCode: 500, title: "Tool failed");
        }

        return result switch
        {
            IResult done => done,
            string text => Results.Text(text, "text/plain"),
            IslandResponse island => Results.Json(WithCallbackUrls(island, tool), Json),
            _ => Results.Json(result, Json)
        };
    }

    /// <summary>Writes each action's Endpoint, a callback method's name, out as that callback's URL.</summary>
    private static IslandResponse WithCallbackUrls(IslandResponse island, OpalToolDescriptor tool)
    {
        foreach (var action in island.Configuration.Islands.SelectMany(i => i.Actions))
        {
            if (tool.Callbacks.TryGetValue(action.Endpoint, out var callback))
            {
                action.Endpoint = $"/tools/{tool.Name}/callbacks/{callback.Name}";
            }
        }

        return island;
    }

    /// <summary>Island fields post their values as strings, so a boolean also binds from "true"/"false".</summary>
    private sealed class BooleanFromStringConverter : JsonConverter<bool>
    {
        public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            reader.TokenType == JsonTokenType.String ? bool.Parse(reader.GetString()!) : reader.GetBoolean();

        public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options) => writer.WriteBooleanValue(value);
    }
}
