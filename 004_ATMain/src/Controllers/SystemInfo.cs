/*
 * Answers the browser's getFontScale request with the Windows text scaling percentage read from
 * TextScaleFactor under the current user's Accessibility registry key. 100 is passed as the
 * fallback and kept if the read throws, after the error is logged. The response always has status
 * 200, with the value wrapped in a FontScale object.
 */
using System;
using GarreDex.interfaces;
using Chromely;
using Chromely.Core;
using Chromely.Core.Network;
using Microsoft.Extensions.Logging;

namespace ATMain.Controllers
{
    [ControllerProperty(Name = "SystemInfo")]
    class SystemInfo : ChromelyController
    {
        private readonly ISystemSettings _settings;
        private readonly ILogger<SystemInfo> _logger;

        /// <summary>
        /// Wraps the value so the response data is an object with one TextScaling property instead
        /// of a bare number.
        /// </summary>
        private class FontScale<T>
        {
            public FontScale(T arg)
            {
                TextScaling = arg;
            }
            public T TextScaling { get; }
        }

        public SystemInfo(ISystemSettings settings, ILogger<SystemInfo> logger)
        {
            _settings = settings;
            _logger = logger;

            RegisterRequest("/SystemInfo/getFontScale", GetFontScale);
        }

        private IChromelyResponse GetFontScale(IChromelyRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            int fontScale = 100;
            try
            {
                fontScale = _settings.GetValue<int>(@"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Accessibility", "TextScaleFactor", fontScale);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting font scale: " + ex.Message);
            }

            return new ChromelyResponse(request.Id)
            {
                Data = new FontScale<int>(fontScale),
                Status = 200,
            };
        }
    }
}
