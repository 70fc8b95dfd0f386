/*
 * Exposes two Chromely routes for private email: one returns the current states as a dictionary
 * parsed from JSON, and the other runs onboarding and answers once it finishes. Both handlers
 * resolve their service from the container on each call rather than at construction.
 */
using ATCore.Components.PrivateEmail;
using GarreDex.interfaces;
using Chromely.Core.Network;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace ATMain.Controllers;

[ControllerProperty(Name = "PrivateEmailController")]
internal class PrivateEmailController : ChromelyController
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<PrivateEmailController> _logger;

    public PrivateEmailController(IServiceProvider serviceProvider, ILogger<PrivateEmailController> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;

        RegisterRequest("/privateEmailController/getStates", GetStates);
        RegisterRequestAsync("/privateEmailController/startOnboard", StartOnboardAsync);
    }

    public IChromelyResponse GetStates(IChromelyRequest request)
    {
        // The whole request is serialized into the log message.
        _logger.LogInformation("Received PE GetStates REQUEST: {request}", JsonConvert.SerializeObject(request));
        var accessor = _serviceProvider.GetRequiredService<IPrivateEmailStatesAccessor>();
        // StatesJson must hold a JSON object; its top-level keys become the response data, and
        // nested values stay as JSON tokens.
        return new ChromelyResponse(request.Id)
        {
            Data = JsonConvert.DeserializeObject<Dictionary<string, object>>(accessor.StatesJson),
            Status = 200
        };
    }

    public async Task<IChromelyResponse> StartOnboardAsync(IChromelyRequest request)
    {
        _logger.LogInformation("Received PE StartOnboard REQUEST: {request}", JsonConvert.SerializeObject(request));
        var peOnboardHelper = _serviceProvider.GetRequiredService<IPrivateEmailOnboardHelper>();
        // Onboarding gets a null argument and no cancellation, so the response waits until it
        // finishes, and any exception from it propagates to the caller.
        await peOnboardHelper.OnboardAsync(null, CancellationToken.None);
        var res = new ChromelyResponse(request.Id)
        {
            Status = 200
        };
        return res;
    }
}
