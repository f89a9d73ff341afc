/*
 * Stand-in for the tool SDK's replies (Dalnonix.Opal.Tools): the confirmation card (an island with
 * fields and actions) and a callback's answer. An action's Endpoint names a callback method of the
 * same tool; the SDK writes it out as that callback's URL.
 */
namespace Dalnonix.Opal.Tools;

public class IslandResponse
{
    public string Type { get; set; } = "island";

    public IslandConfiguration Configuration { get; } = new();
}

public class IslandConfiguration
{
    public List<Island> Islands { get; set; } = [];
}

public class Island
{
    public List<IslandField> Fields { get; set; } = [];

    public List<IslandAction> Actions { get; set; } = [];
}

public class IslandField
{
    public string Name { get; set; } = "";

    public string Label { get; set; } = "";

    public string Type { get; set; } = "string";

    public string Value { get; set; } = "";

    public bool Hidden { get; set; }
}

public class IslandAction
{
    public string Name { get; set; } = "";

    public string Label { get; set; } = "";

    public string Operation { get; set; } = "";

    public string Endpoint { get; set; } = "";
}

public class ToolCallbackResponse
{
    public string Message { get; set; } = "";

    public string? Link { get; set; }
}
