/*
 * Builds a one-island interactive form and answers its submission with a fixed weather sentence.
 * ExecuteAsync ignores its empty parameters and returns the island from CreateWeatherIsland, which
 * holds a visible location field, a hidden key field and one action. That action's Endpoint is the
 * callback method's name, which links the form to SubmitWeather. SubmitWeather only formats a
 * constant message, so no weather data is looked up anywhere.
 */
using Dalnonix.Opal.Tools;
using System.ComponentModel;

namespace Dalnonix.Commerce.Opal.Tools.Others;

internal class ExampleToolWithIslandResponse
{
	#region Island Tool

	/// <summary>
	/// Example tool that returns an island response for UI interaction.
	/// This demonstrates how to create a tool that returns an island with interactive fields.
	/// </summary>
	/// <param name="parameters">The tool parameters.</param>
	/// <returns>An island response for UI interaction.</returns>
	[OpalTool(Name = "example_tool")]
	[OpalAuthorization("OptiID", "default", true)]
	[Description("Test Commerce UI interactions.")]
	public Task<object> ExecuteAsync(TestIslandToolParameters parameters)
	{
		// The island is built synchronously, so Task.FromResult wraps it without any awaiting.
		return Task.FromResult<object>(CreateWeatherIsland());
	}

	/// <summary>
	/// Callback endpoint for the weather island completion action.
	/// This endpoint is called by the UI when the user clicks the "Complete" button.
	/// The callback receives the field values as parameters: Location, Key
	/// </summary>
	/// <param name="parameters">Request with Location and Key parameters.</param>
	/// <returns>A simple text message indicating the weather.</returns>
	[OpalToolCallback()]
	public object SubmitWeather(TestIslandCallbackRequest parameters)
	{
		// Both null and empty fall back to "New York", but whitespace is kept, so " " yields "The
		// weather in   is 22 degrees Celsius".
		var location = string.IsNullOrEmpty(parameters.Location) ? "New York" : parameters.Location;
		// The temperature is a constant 22 for every location.
		return $"The weather in {location} is 22 degrees Celsius";
	}

	/// <summary>
	/// Creates an island response for weather with location input.
	/// </summary>
	public static IslandResponse CreateWeatherIsland()
	{
		return new IslandResponse
		{
			Configuration =
			{
				Islands =
				[
					// Define what's to be included within the island UI
					new Island
					{
						Fields =
						[
							new()
							{
								// The prefilled "New York" matches both the request property's
								// default and the callback's fallback, so an untouched field and
								// an empty submission give the same reply.
								Name = "location",
								Label = "Location",
								Type = "string",
								Value = "New York"
							},
							new()
							{
								Name = "key",
								Label = "Title",
								Type = "string",
								Value = "Get Weather",
								Hidden = true
							}
						],
						Actions =
						[
							new()
							{
								// Using nameof keeps this endpoint in step if SubmitWeather is
								// renamed, where a string literal would silently stop matching.
								Name = "complete",
								Label = "Complete",
								Operation = "create",
								Endpoint = nameof(SubmitWeather)
							}
						]
					}
				]
			}
		};
	}

	#endregion
}

/// <summary>
/// Parameters for the example island tool.
/// </summary>
[Description("Parameters for the example island tool.")]
internal class TestIslandToolParameters
{
}

/// <summary>
/// Request model for the test island callback endpoint.
/// </summary>
[Description("Request model for the test island callback endpoint.")]
internal class TestIslandCallbackRequest
{
	/// <summary>
	/// The location for weather information.
	/// </summary>
	[Description("The location for weather information.")]
	public string Location { get; set; } = "New York";
	/// <summary>
	/// The island title key (hidden field).
	/// </summary>
	[Description("The island title key (hidden field).")]
	public string Key { get; set; } = string.Empty;
}
