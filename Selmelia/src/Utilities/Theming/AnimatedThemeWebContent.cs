/*
 * Builds the HTML pages that a WebView2 control shows as animated backgrounds, and the short
 * scripts the host runs inside those pages. One shared WebView2 environment is created lazily
 * under a lock and reused, and the preload helpers start it and warm the HTML cache in the
 * background. BuildThemeHtml normalises the corner radius and checks a case-insensitive cache. On
 * a miss it dispatches on the theme key to a builder that either fills a template or reads an
 * imported page from disk and splices a base tag, bridge script, shell styles and startup script
 * into it. Every page loads its assets from a virtual host name, so TryConfigureHostMapping must
 * map that host to the animation folder before a generated page is navigated. Each page defines
 * window functions that the visibility and pointer scripts later call.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace Selmelia.Utilities.Theming
{
    /// <summary>
    /// Stateless apart from the shared environment task and the HTML cache. Both are static, so
    /// every WebView in the process shares them. Each page builder returns a complete document as a
    /// string, and only BuildThemeHtml caches its results.
    /// </summary>
    public static class AnimatedThemeWebContent
    {
        /// <summary>
        /// Virtual host name used in every script URL and in the base tag of imported pages.
        /// TryConfigureHostMapping maps it to AnimationDirectory, so any change here changes every
        /// asset URL that the generated pages request.
        /// </summary>
        private const string ThemeHostName = "selmelia-theme.local";
        /// <summary>
        /// Guards only the lazy assignment of environmentTask, so concurrent first callers cannot
        /// each start a separate environment creation.
        /// </summary>
        private static readonly object EnvironmentLock = new();
        /// <summary>
        /// Held only for the brief cache read and write. The HTML itself is built outside the lock,
        /// so a slow build does not block readers of other keys.
        /// </summary>
        private static readonly object ThemeHtmlCacheLock = new();
        /// <summary>
        /// Keys have the form "themeKey|radius", with the radius rounded to one decimal and
        /// formatted with the invariant culture. The comparer ignores case, so "oceanwaves|16.0"
        /// and "OceanWaves|16.0" share one entry.
        /// </summary>
        private static readonly Dictionary<string, string> ThemeHtmlCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps an imported theme key to its definition: the folder name under "imported", whether
        /// it accepts forwarded pointer moves, and whether it may post accent colours. Lookups
        /// ignore case. Only the two entries with true as the second argument report pointer
        /// support, and only the entry with a third argument of true reports dynamic accent.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, ImportedThemeDefinition> ImportedThemes =
            new Dictionary<string, ImportedThemeDefinition>(StringComparer.OrdinalIgnoreCase)
            {
                ["ImportedDolphins"] = new("dolphins", false),
                ["ImportedGoldenHole"] = new("golden-hole", false),
                ["ImportedHyperSpeed"] = new("hyper-speed", false),
                ["ImportedHypnoPyscho"] = new("hypno-pyscho", false),
                ["ImportedHypnotized"] = new("hypnotized", false),
                ["ImportedParticleWave"] = new("particle-wave", false),
                ["ImportedRadialMirror"] = new("radial-mirror", false),
                ["ImportedRainbowFade"] = new("rainbow-fade", true),
                ["ImportedRainbowGradient"] = new("rainbow-gradient", false, true),
                ["ImportedRainbowHearts"] = new("rainbow-hearts", false),
                ["ImportedRainbowHole"] = new("rainbow-hole", false),
                ["ImportedRainbowMosaic"] = new("rainbow-mosaic", false),
                ["ImportedRipples"] = new("ripples", false),
                ["ImportedRockWall"] = new("rock-wall", true),
                ["ImportedSimpleFluid"] = new("simple-fluid", false),
                ["ImportedSlime"] = new("slime", false),
                ["ImportedSnowyDay"] = new("snowy-day", false),
                ["ImportedSquareDance"] = new("square-dance", false),
                ["ImportedTheAbyss"] = new("the-abyss", false),
                ["ImportedTheGrid"] = new("the-grid", false),
                ["ImportedTwistingIllusion"] = new("twisting-illusion", false),
                ["ImportedValentinesDay"] = new("valentines-day", false),
                ["ImportedWormHole"] = new("worm-hole", false),
                ["ImportedLaserDisc"] = new("laser-disc", false),
                ["ImportedLavaVeins"] = new("lava-veins", false),
                ["ImportedSandDunes"] = new("sand-dunes", false),
                ["ImportedSilkRibbons"] = new("silk-ribbons", false),
            };

        /// <summary>
        /// Set once by CreateEnvironmentAsync and never cleared, so every caller after the first
        /// receives the same task, whatever its outcome.
        /// </summary>
        private static Task<CoreWebView2Environment>? environmentTask;
        /// <summary>
        /// Chromium switches passed to the environment options, which turn off first-run work,
        /// background networking, component updates, sync and extensions for the theme browser.
        /// </summary>
        private const string ThemeBrowserArguments = "--no-first-run --disable-background-networking --disable-component-update --disable-sync --disable-extensions";

        /// <summary>
        /// Recomputed on every access from the application base directory. It is the root that
        /// FindFirstExistingScriptName probes, that imported pages are read from, and that the
        /// virtual host maps to.
        /// </summary>
        public static string AnimationDirectory => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources", "assets", "themes", "animation");

        /// <summary>
        /// Per-user data folder for the theme browser profile, kept under local application data so
        /// it does not share a profile with any other WebView2 environment that uses a different
        /// folder.
        /// </summary>
        public static string UserDataFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Selmelia",
            "WebView2",
            "AnimatedThemes");

        /// <summary>
        /// Returns the shared environment task and starts it on first use. The task is stored
        /// rather than awaited, so callers that arrive while creation is still running await the
        /// same task instead of starting another.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateEnvironmentAsync()
        {
            // Runs on every call and does nothing when the folder already exists. An IO failure
            // here throws synchronously to the caller instead of surfacing through the returned
            // task.
            Directory.CreateDirectory(UserDataFolder);
            lock (EnvironmentLock)
            {
                // The null browser folder lets WebView2 use the installed runtime. The ??= inside
                // the lock means only the first caller ever reaches CreateAsync.
                environmentTask ??= CoreWebView2Environment.CreateAsync(
                    null,
                    UserDataFolder,
                    new CoreWebView2EnvironmentOptions(ThemeBrowserArguments));
            }

            // Read outside the lock; by this point the field has been assigned by this call or an
            // earlier one.
            return environmentTask;
        }

        /// <summary>
        /// Fire-and-forget entry point. PreloadEnvironmentAsync swallows every exception, so
        /// discarding the task cannot leave an unobserved failure.
        /// </summary>
        public static void PreloadEnvironment()
        {
            _ = PreloadEnvironmentAsync();
        }

        /// <summary>
        /// Acts only on values of the form "WebView:&lt;key&gt;", with the prefix matched
        /// regardless of case. For example "WebView:DeepSpace" warms the key "DeepSpace", while
        /// null, blank or "webview" without the colon does nothing.
        /// </summary>
        public static void PreloadWebTheme(string? animatedBackgroundEffect, double cornerRadius = 0)
        {
            if (string.IsNullOrWhiteSpace(animatedBackgroundEffect) ||
                !animatedBackgroundEffect.StartsWith("WebView:", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The range slice drops exactly the eight characters of the prefix. The remaining key
            // is passed on untouched, including any surrounding spaces.
            _ = PreloadWebThemeAsync(animatedBackgroundEffect["WebView:".Length..], cornerRadius);
        }

        /// <summary>
        /// Waits for the environment first, then builds the HTML on a thread pool thread so that
        /// file probes and string work stay off the caller's thread. The requested radius is built,
        /// and so is radius 16 unless the request is already within 0.1 of it. For example a radius
        /// of 8 caches "key|8.0" and "key|16.0", while 16.05 caches only "key|16.1".
        /// </summary>
        private static async Task PreloadWebThemeAsync(string themeKey, double cornerRadius)
        {
            // Any failure, from environment creation or from building, is swallowed, because the
            // fire-and-forget caller has nothing to observe it with. The cache then simply stays
            // cold for that key.
            try
            {
                await CreateEnvironmentAsync();
                await Task.Run(() =>
                {
                    _ = BuildThemeHtml(themeKey, cornerRadius);
                    // Builds a second copy at 16 so that a later request at that radius is already
                    // in the cache. The 0.1 tolerance avoids building the same entry twice when
                    // the requested radius already rounds close to 16.
                    if (Math.Abs(cornerRadius - 16) > 0.1)
                    {
                        _ = BuildThemeHtml(themeKey, 16);
                    }
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Starts environment creation and discards any exception, so PreloadEnvironment can be
        /// called before any control exists.
        /// </summary>
        private static async Task PreloadEnvironmentAsync()
        {
            try
            {
                await CreateEnvironmentAsync();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Maps the theme host name to the animation folder for one CoreWebView2 and reports
        /// whether it did so. It returns false for a null view or a missing folder. Without this
        /// mapping, script and asset URLs in the generated pages do not resolve, and the Three.js
        /// themes fall back to their static gradients.
        /// </summary>
        public static bool TryConfigureHostMapping(CoreWebView2 coreWebView)
        {
            if (coreWebView is null)
            {
                return false;
            }

            // Checked at call time, because SetVirtualHostNameToFolderMapping needs an existing
            // folder to map.
            if (!Directory.Exists(AnimationDirectory))
            {
                return false;
            }

            // Allow lets pages from any origin in this view fetch from the mapped folder. That
            // includes the HTML passed as a string, which uses absolute https URLs on this host.
            coreWebView.SetVirtualHostNameToFolderMapping(
                ThemeHostName,
                AnimationDirectory,
                CoreWebView2HostResourceAccessKind.Allow);
            return true;
        }

        /// <summary>
        /// Public entry point that returns cached HTML when it exists. It returns an empty string
        /// for a null or blank key, and also for a key that no builder recognises. The radius is
        /// clamped to at least 0 and rounded to one decimal before it is used in both the cache key
        /// and the builder. For example a key of " OceanWaves " with radius -3 uses key
        /// "OceanWaves|0.0", and 15.96 becomes "OceanWaves|16.0".
        /// </summary>
        public static string BuildThemeHtml(string themeKey, double cornerRadius = 0)
        {
            if (string.IsNullOrWhiteSpace(themeKey))
            {
                return string.Empty;
            }

            // Rounding here means nearby radii share one cache entry and the page receives the
            // same rounded value. For example 12.04 and 11.96 both become 12.0.
            var normalizedRadius = Math.Round(Math.Max(0, cornerRadius), 1);
            // The invariant culture keeps the decimal separator a dot, so the same request
            // produces the same key under any user culture. The "0.0" format always writes one
            // decimal place.
            var cacheKey = string.Create(
                CultureInfo.InvariantCulture,
                $"{themeKey.Trim()}|{normalizedRadius:0.0}");

            // Checks and returns under the lock. The build below runs unlocked, so two threads
            // that miss at once may both build, and the later store replaces the earlier one.
            lock (ThemeHtmlCacheLock)
            {
                if (ThemeHtmlCache.TryGetValue(cacheKey, out var cachedHtml))
                {
                    return cachedHtml;
                }
            }

            var html = BuildThemeHtmlCore(themeKey, normalizedRadius);

            // Only non-empty results are stored. Unknown keys and imported themes whose index.html
            // is missing are therefore retried on every call, and a file added later is picked up.
            if (!string.IsNullOrWhiteSpace(html))
            {
                lock (ThemeHtmlCacheLock)
                {
                    ThemeHtmlCache[cacheKey] = html;
                }
            }

            return html;
        }

        /// <summary>
        /// Dispatches by case-insensitive comparison: the built-in names first, then the imported
        /// map. It returns an empty string when nothing matches. Each branch passes the radius
        /// through, and every builder clamps it to at least 0 again.
        /// </summary>
        private static string BuildThemeHtmlCore(string themeKey, double cornerRadius = 0)
        {
            if (string.Equals(themeKey, "OceanWaves", StringComparison.OrdinalIgnoreCase))
            {
                return BuildOceanWavesHtml(cornerRadius);
            }

            if (string.Equals(themeKey, "MatrixCode", StringComparison.OrdinalIgnoreCase))
            {
                return BuildMatrixCodeHtml(cornerRadius);
            }

            if (string.Equals(themeKey, "MoltenGold", StringComparison.OrdinalIgnoreCase))
            {
                return BuildMoltenGoldHtml(cornerRadius);
            }

            if (string.Equals(themeKey, "LiquidMercury", StringComparison.OrdinalIgnoreCase))
            {
                return BuildLiquidMercuryHtml(cornerRadius);
            }

            if (string.Equals(themeKey, "ElectricLime", StringComparison.OrdinalIgnoreCase))
            {
                return BuildElectricLimeHtml(cornerRadius);
            }

            if (string.Equals(themeKey, "RainyDay", StringComparison.OrdinalIgnoreCase))
            {
                return BuildRainyDayHtml(cornerRadius);
            }

            if (string.Equals(themeKey, "DeepSpace", StringComparison.OrdinalIgnoreCase))
            {
                return BuildDeepSpaceHtml(cornerRadius);
            }

            if (string.Equals(themeKey, "CosmosMeteorField", StringComparison.OrdinalIgnoreCase))
            {
                return BuildCosmosMeteorFieldHtml(cornerRadius);
            }

            if (string.Equals(themeKey, "SunsetCloudDrift", StringComparison.OrdinalIgnoreCase))
            {
                return BuildSunsetCloudDriftHtml(cornerRadius);
            }

            if (string.Equals(themeKey, "EightiesSunset", StringComparison.OrdinalIgnoreCase))
            {
                return BuildEightiesSunsetHtml(cornerRadius);
            }

            if (string.Equals(themeKey, "MeteorShowerDense", StringComparison.OrdinalIgnoreCase))
            {
                return BuildMeteorShowerDenseHtml(cornerRadius);
            }

            if (string.Equals(themeKey, "EmeraldFlow", StringComparison.OrdinalIgnoreCase))
            {
                return BuildEmeraldFlowHtml(cornerRadius);
            }

            if (string.Equals(themeKey, "OceanSurface", StringComparison.OrdinalIgnoreCase))
            {
                return BuildOceanSurfaceHtml(cornerRadius);
            }

            // Three keys share one page. Each key still gets its own cache entry in
            // BuildThemeHtml, holding identical HTML.
            if (string.Equals(themeKey, "OceanDayCycle", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(themeKey, "OceanDynamic", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(themeKey, "OceanSunset", StringComparison.OrdinalIgnoreCase))
            {
                return BuildOceanDayCycleHtml(cornerRadius);
            }

            if (string.Equals(themeKey, "BlossomSakura", StringComparison.OrdinalIgnoreCase))
            {
                return BuildBlossomSakuraHtml(cornerRadius);
            }

            if (string.Equals(themeKey, "BlueAurora", StringComparison.OrdinalIgnoreCase))
            {
                return BuildBlueAuroraHtml(cornerRadius);
            }

            if (string.Equals(themeKey, "PurpleAurora", StringComparison.OrdinalIgnoreCase))
            {
                return BuildPurpleAuroraHtml(cornerRadius);
            }

            if (string.Equals(themeKey, "CrimsonAurora", StringComparison.OrdinalIgnoreCase))
            {
                return BuildCrimsonAuroraHtml(cornerRadius);
            }

            if (string.Equals(themeKey, "LavenderAurora", StringComparison.OrdinalIgnoreCase))
            {
                return BuildLavenderAuroraHtml(cornerRadius);
            }

            if (string.Equals(themeKey, "VioletAurora", StringComparison.OrdinalIgnoreCase))
            {
                return BuildVioletAuroraHtml(cornerRadius);
            }

            if (string.Equals(themeKey, "ChampagneAurora", StringComparison.OrdinalIgnoreCase))
            {
                return BuildChampagneAuroraHtml(cornerRadius);
            }

            if (string.Equals(themeKey, "GraphiteMarble", StringComparison.OrdinalIgnoreCase))
            {
                return BuildGraphiteMarbleHtml(cornerRadius);
            }

            // Reached only when no built-in name matched, so an imported entry with the same key
            // as a built-in would never be used.
            if (ImportedThemes.TryGetValue(themeKey, out var importedTheme))
            {
                return BuildImportedThemeHtml(importedTheme, cornerRadius);
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns a script for ExecuteScriptAsync-style injection that hides or shows the current
        /// theme. It prefers the generic hook that every generated page defines, and falls back to
        /// the older Ocean Waves hook. If neither is defined yet, for example before the page
        /// loads, the script does nothing.
        /// </summary>
        public static string BuildVisibilityScript(bool hidden)
        {
            // Written as a JavaScript literal rather than through bool.ToString, which would
            // produce "True" and fail as a JavaScript identifier.
            var value = hidden ? "true" : "false";
            return $"if (window.__selmeliaSetThemeHidden) {{ window.__selmeliaSetThemeHidden({value}); }} " +
                   $"else if (window.__selmeliaSetOceanWavesHidden) {{ window.__selmeliaSetOceanWavesHidden({value}); }}";
        }

        /// <summary>
        /// True only for imported themes whose definition enables pointer input. Built-in themes
        /// and unknown keys return false, so the host should not send pointer scripts to them.
        /// </summary>
        public static bool SupportsPointerInput(string themeKey)
        {
            return ImportedThemes.TryGetValue(themeKey, out var theme) && theme.SupportsPointerInput;
        }

        /// <summary>
        /// True only for imported themes created with the dynamic accent flag. Such pages may call
        /// window.__selmeliaPostAccent, which posts a message of type "themeAccent" to the host.
        /// </summary>
        public static bool SupportsDynamicAccent(string themeKey)
        {
            return ImportedThemes.TryGetValue(themeKey, out var theme) && theme.SupportsDynamicAccent;
        }

        /// <summary>
        /// Builds a call to the bridge's pointer hook with up to three decimals per value, using
        /// the invariant culture so that commas never appear inside the argument list. For example
        /// x=12.3456 and width=800 give "12.346" and "800". The bridge then clamps x and y into the
        /// width and height and ignores the call when either size is zero.
        /// </summary>
        public static string BuildPointerScript(double x, double y, double width, double height)
        {
            return string.Create(
                CultureInfo.InvariantCulture,
                $"if (window.__selmeliaPointerMove) {{ window.__selmeliaPointerMove({x:0.###},{y:0.###},{width:0.###},{height:0.###}); }}");
        }

        /// <summary>
        /// Post-processes already built HTML. It returns the input unchanged when it is null or
        /// blank, or when fpsLimit is 0 or less. The limiter is added only if the page does not
        /// already contain its element id, so running this twice on the same HTML inserts one copy.
        /// </summary>
        public static string InjectRuntimeScripts(string html, int fpsLimit = 0)
        {
            if (string.IsNullOrWhiteSpace(html))
            {
                return html;
            }

            if (fpsLimit > 0 && html.IndexOf("selmelia-theme-frame-limiter", StringComparison.OrdinalIgnoreCase) < 0)
            {
                // Inserted directly after the opening head tag, so it runs before any theme script
                // calls requestAnimationFrame and every later call goes through the wrapped
                // version.
                html = InsertAfterOpeningTag(html, "head", BuildFrameLimiterScript(fpsLimit));
            }

            return html;
        }

        /// <summary>
        /// Produces a script that replaces requestAnimationFrame and cancelAnimationFrame with a
        /// queue. The queue runs the waiting callbacks at most once per 1000/fps milliseconds, with
        /// 0.5 ms of slack. For example a limit of 30 gives 33.33 ms, so with native frames about
        /// 16.7 ms apart the callbacks run on every second native frame. Callbacks added during a
        /// dispatch go into a fresh queue for a later dispatch. A throwing callback is rethrown
        /// from a timeout so that the others still run. A window flag stops a second install.
        /// </summary>
        private static string BuildFrameLimiterScript(int fpsLimit)
        {
            // Callers already pass values above 0, and the floor of 1 keeps 1000 / fpsLimit finite
            // in the script even so.
            var safeLimit = Math.Max(1, fpsLimit);
            return $@"<script id=""selmelia-theme-frame-limiter"">
(function () {{
  if (window.__selmeliaFrameLimiterInstalled) {{
    return;
  }}

  window.__selmeliaFrameLimiterInstalled = true;

  var fpsLimit = {safeLimit.ToString(CultureInfo.InvariantCulture)};
  var minInterval = 1000 / fpsLimit;
  var nativeRequestAnimationFrame = window.requestAnimationFrame
    ? window.requestAnimationFrame.bind(window)
    : function (callback) {{ return window.setTimeout(function () {{ callback(performance.now()); }}, 16); }};
  var nextId = 1;
  var callbacks = {{}};
  var callbackOrder = [];
  var scheduled = false;
  var lastDispatch = 0;

  function hasCallbacks() {{
    for (var key in callbacks) {{
      if (Object.prototype.hasOwnProperty.call(callbacks, key)) {{
        return true;
      }}
    }}

    return false;
  }}

  function schedule() {{
    if (!scheduled) {{
      scheduled = true;
      nativeRequestAnimationFrame(pump);
    }}
  }}

  function pump(now) {{
    scheduled = false;

    if (!hasCallbacks()) {{
      return;
    }}

    if (!lastDispatch || now - lastDispatch >= minInterval - 0.5) {{
      lastDispatch = now;
      var currentOrder = callbackOrder;
      callbackOrder = [];

      for (var i = 0; i < currentOrder.length; i++) {{
        var id = currentOrder[i];
        var callback = callbacks[id];
        if (!callback) {{
          continue;
        }}

        delete callbacks[id];

        try {{
          callback(now);
        }} catch (error) {{
          setTimeout(function () {{ throw error; }}, 0);
        }}
      }}
    }}

    if (hasCallbacks()) {{
      schedule();
    }}
  }}

  window.requestAnimationFrame = function (callback) {{
    var id = nextId++;
    callbacks[id] = typeof callback === 'function' ? callback : function () {{}};
    callbackOrder.push(id);
    schedule();
    return id;
  }};

  window.cancelAnimationFrame = function (id) {{
    delete callbacks[id];
  }};
}})();
</script>";
        }

        /// <summary>
        /// Reads imported/&lt;slug&gt;/index.html under the animation folder and returns an empty
        /// string when it is absent, which also keeps the result out of the cache. It then splices
        /// four pieces into the page: a base tag and bridge script at the start of head, shell
        /// styles at the end of head, and a startup script at the end of body. A read error from
        /// File.ReadAllText is not caught here and reaches the caller.
        /// </summary>
        private static string BuildImportedThemeHtml(ImportedThemeDefinition theme, double cornerRadius = 0)
        {
            // Despite its name this holds the file path; the page text is read into source below.
            var html = Path.Combine(AnimationDirectory, "imported", theme.Slug, "index.html");
            if (!File.Exists(html))
            {
                return string.Empty;
            }

            var source = File.ReadAllText(html);
            // Formatted with up to three decimals and no trailing zeros, for example 16 gives "16"
            // and 12.5 gives "12.5", and then written into the html element's border-radius.
            var radius = Math.Max(0, cornerRadius).ToString("0.###", CultureInfo.InvariantCulture);
            var baseTag = $@"<base href=""https://{ThemeHostName}/imported/{theme.Slug}/"">";
            // The bridge defines a no-op CCapture only when the page has none, so its start, stop,
            // save and capture calls do nothing. It also defines the hide hook by page opacity, an
            // accent poster that sends through chrome.webview, and a pointer hook. For each move
            // the pointer hook synthesises pointermove and then mousemove, and dispatches each to
            // window, document, body and the element under the point. A PointerEvent is used where
            // it can be constructed, otherwise a MouseEvent.
            var bridge = @"<script id=""selmelia-imported-theme-bridge"">
(function () {
  window.CCapture = window.CCapture || function () {
    return {
      start: function () {},
      stop: function () {},
      save: function () {},
      capture: function () {}
    };
  };

  window.__selmeliaSetThemeHidden = function (hidden) {
    document.documentElement.style.opacity = hidden ? '0' : '1';
  };

  window.__selmeliaPostAccent = function (color) {
    try {
      if (window.chrome && window.chrome.webview && color) {
        window.chrome.webview.postMessage({ type: 'themeAccent', color: String(color) });
      }
    } catch (error) {
    }
  };

  function buildPointerEvent(type, x, y) {
    var options = {
      bubbles: true,
      cancelable: false,
      clientX: x,
      clientY: y,
      screenX: x,
      screenY: y,
      pointerId: 1,
      pointerType: 'mouse',
      isPrimary: true
    };

    try {
      return new PointerEvent(type, options);
    } catch (error) {
      return new MouseEvent(type === 'pointermove' ? 'mousemove' : type, options);
    }
  }

  function dispatchPointer(type, x, y) {
    var event = buildPointerEvent(type, x, y);
    window.dispatchEvent(event);
    document.dispatchEvent(event);

    if (document.body) {
      document.body.dispatchEvent(event);
    }

    var target = document.elementFromPoint(x, y);
    if (target && target !== document.body && target !== document.documentElement) {
      target.dispatchEvent(event);
    }
  }

  window.__selmeliaPointerMove = function (x, y, width, height) {
    if (!width || !height) {
      return;
    }

    x = Math.max(0, Math.min(width, x));
    y = Math.max(0, Math.min(height, y));
    dispatchPointer('pointermove', x, y);
    dispatchPointer('mousemove', x, y);
  };
})();
</script>";
            // Starts the whole page at opacity 0 with a 180 ms fade and clips it to the corner
            // radius. It also blocks scrolling and hides links and elements with class
            // audio-control. Because it is placed last in head, its rules follow the page's own
            // styles and win ties of equal specificity.
            var shell = $@"<style id=""selmelia-imported-theme-shell"">
html {{
  width: 100%;
  height: 100%;
  margin: 0;
  overflow: hidden;
  background: transparent;
  border-radius: {radius}px;
  opacity: 0;
  transition: opacity 180ms ease-out;
}}

body {{
  width: 100%;
  height: 100%;
  margin: 0;
  overflow: hidden;
  border-radius: inherit;
}}

canvas,
svg {{
  display: block;
}}

a,
.audio-control {{
  display: none !important;
}}
</style>";
            // Reveals the page only after DOMContentLoaded and then two nested animation frames,
            // or immediately schedules those frames when the document has already parsed. The once
            // option removes the listener after it first fires.
            var startup = @"<script id=""selmelia-imported-theme-startup"">
(function () {
  function show() {
    requestAnimationFrame(function () {
      requestAnimationFrame(function () {
        window.__selmeliaSetThemeHidden(false);
      });
    });
  }

  if (document.readyState === 'loading') {
    document.addEventListener('DOMContentLoaded', show, { once: true });
  } else {
    show();
  }
})();
</script>";

            // The base tag must come before any relative URL in head, and placing it right after
            // the opening tag ensures that. The bridge follows it so its window functions exist
            // before the page's own head scripts run.
            source = InsertAfterOpeningTag(source, "head", baseTag + Environment.NewLine + bridge);
            // Placed before the last closing head tag so the shell rules come after the page's
            // styles in cascade order.
            source = InsertBeforeClosingTag(source, "head", shell);
            // Placed before the last closing body tag so that the startup code runs after the
            // page's body content has been parsed.
            source = InsertBeforeClosingTag(source, "body", startup);
            return source;
        }

        /// <summary>
        /// Finds the first "&lt;tagName" regardless of case, then the next '&gt;', and inserts a
        /// newline and the content just after it. For example
        /// "&lt;html&gt;&lt;head&gt;&lt;title&gt;" with "head" places the content between
        /// "&lt;head&gt;" and "&lt;title&gt;". When the tag or its '&gt;' is missing, the content
        /// is prepended to the whole document instead.
        /// </summary>
        private static string InsertAfterOpeningTag(string html, string tagName, string content)
        {
            var tag = "<" + tagName;
            var tagIndex = html.IndexOf(tag, StringComparison.OrdinalIgnoreCase);
            if (tagIndex < 0)
            {
                return content + Environment.NewLine + html;
            }

            var closeIndex = html.IndexOf('>', tagIndex);
            if (closeIndex < 0)
            {
                return content + Environment.NewLine + html;
            }

            // Moves past the '>' so the insertion lands after the tag, not inside it.
            closeIndex += 1;
            return html.Insert(closeIndex, Environment.NewLine + content);
        }

        /// <summary>
        /// Uses the last occurrence of "&lt;/tagName&gt;", so a closing tag that appears earlier,
        /// for example inside an inline script string, is not chosen. When there is none, the
        /// content is appended at the very end with a newline before it.
        /// </summary>
        private static string InsertBeforeClosingTag(string html, string tagName, string content)
        {
            var closingTag = "</" + tagName + ">";
            var index = html.LastIndexOf(closingTag, StringComparison.OrdinalIgnoreCase);
            return index < 0 ? html + Environment.NewLine + content : html.Insert(index, content + Environment.NewLine);
        }

        /// <summary>
        /// Builds a page whose look comes from a stylesheet loaded from the imported
        /// eighties-sunset folder on the virtual host. The radius is passed to that stylesheet as
        /// the --selmelia-radius custom property on the target element. The script only defines the
        /// hide hook and reveals the element one animation frame after the DOM is ready.
        /// </summary>
        public static string BuildEightiesSunsetHtml(double cornerRadius = 0)
        {
            // Same clamp and "0.###" invariant formatting used by every builder, so 0 gives "0"
            // and 8.25 gives "8.25".
            var radius = Math.Max(0, cornerRadius).ToString("0.###", CultureInfo.InvariantCulture);
            return $@"<!doctype html>
<html>
<head>
<meta charset=""utf-8"">
<link rel=""stylesheet"" href=""https://{ThemeHostName}/imported/eighties-sunset/eighties-sunset.css"">
<style>
html, body {{
  width: 100%;
  height: 100%;
  margin: 0;
  overflow: hidden;
  background: transparent;
}}

body {{
  pointer-events: none;
}}
</style>
</head>
<body>
<div id=""eighties-sunset"" style=""--selmelia-radius: {radius}px;""></div>
<script>
(function () {{
  var target = document.getElementById('eighties-sunset');

  window.__selmeliaSetThemeHidden = function (hidden) {{
    if (target) {{
      target.style.opacity = hidden ? '0' : '1';
    }}
  }};

  function show() {{
    requestAnimationFrame(function () {{
      window.__selmeliaSetThemeHidden(false);
    }});
  }}

  if (document.readyState === 'loading') {{
    document.addEventListener('DOMContentLoaded', show);
  }} else {{
    show();
  }}
}})();
</script>
</body>
</html>";
        }

        /// <summary>
        /// Builds the Vanta Waves page. It finds a Three.js file and a waves file among candidate
        /// names, and emits script tags only for files that exist. If THREE, VANTA or VANTA.WAVES
        /// is missing at load, the page shows its solid fallback colour and is revealed at once.
        /// The page also defines __selmeliaSetOceanWavesHidden as an alias, which
        /// BuildVisibilityScript calls when the generic hook is absent. Any earlier Vanta instance
        /// is destroyed before a new one is created.
        /// </summary>
        public static string BuildOceanWavesHtml(double cornerRadius = 0)
        {
            var radius = Math.Max(0, cornerRadius).ToString("0.###", CultureInfo.InvariantCulture);
            // Candidates are tried in order and the first file that exists wins, so a file in
            // vendor takes precedence over one with the same name in the folder root.
            var threeScript = FindFirstExistingScriptName(
                "vendor/three.min.js",
                "vendor/three.js",
                "vendor/three-r128.min.js",
                "three.r134.min.js",
                "three.min.js",
                "three.js");
            var vantaScript = FindFirstExistingScriptName(
                "vendor/ocean.waves.min.js",
                "ocean.waves.min.js");
            // When no file is found the tag is empty, the page has no THREE at load time, and it
            // takes its fallback path.
            var threeTag = string.IsNullOrWhiteSpace(threeScript)
                ? string.Empty
                : $@"<script src=""https://{ThemeHostName}/{threeScript}""></script>";
            var vantaTag = string.IsNullOrWhiteSpace(vantaScript)
                ? string.Empty
                : $@"<script src=""https://{ThemeHostName}/{vantaScript}""></script>";

            // An interpolated verbatim string, so every literal CSS or JavaScript brace is
            // doubled, and only the names in single braces are substituted.
            return $@"<!doctype html>
<html>
<head>
<meta charset=""utf-8"">
<style>
html, body {{
  width: 100%;
  height: 100%;
  margin: 0;
  overflow: hidden;
  background: transparent;
}}

#ocean-waves {{
  position: fixed;
  inset: 0;
  overflow: hidden;
  background: #032d45;
  border-radius: {radius}px;
  opacity: 0;
  transition: opacity 180ms ease-out;
}}

#ocean-waves canvas {{
  border-radius: inherit;
}}
</style>
</head>
<body>
<div id=""ocean-waves""></div>
{threeTag}
{vantaTag}
<script>
(function () {{
  var target = document.getElementById('ocean-waves');

  window.__selmeliaSetThemeHidden = function (hidden) {{
    if (target) {{
      target.style.opacity = hidden ? '0' : '1';
    }}
  }};

  window.__selmeliaSetOceanWavesHidden = window.__selmeliaSetThemeHidden;

  function startOceanWaves() {{
    if (!window.THREE || !window.VANTA || !window.VANTA.WAVES) {{
      target.style.background = '#032d45';
      window.__selmeliaSetThemeHidden(false);
      return;
    }}

    if (window.__selmeliaVanta && window.__selmeliaVanta.destroy) {{
      window.__selmeliaVanta.destroy();
    }}

    window.__selmeliaVanta = window.VANTA.WAVES({{
      el: target,
      mouseControls: true,
      touchControls: true,
      gyroControls: false,
      minHeight: 200.00,
      minWidth: 200.00,
      scale: 1.00,
      scaleMobile: 1.00,
      color: 0x096bb6,
      shininess: 101.00,
      waveHeight: 23.00,
      waveSpeed: 0.55,
      zoom: 0.65
    }});

    requestAnimationFrame(function () {{
      window.__selmeliaSetThemeHidden(false);
    }});
  }}

  if (document.readyState === 'loading') {{
    document.addEventListener('DOMContentLoaded', startOceanWaves);
  }} else {{
    startOceanWaves();
  }}
}})();
</script>
</body>
</html>";
        }

        /// <summary>
        /// Builds the falling glyphs page on a 2D canvas with no library. The draw loop is
        /// scheduled on every animation frame but paints only on every third one, and it returns
        /// early while hidden. On resize the font is round(width/28) clamped to 12 to 18; for
        /// example a width of 420 gives 15 and ceil(420/15)=28 columns. Each column starts between
        /// one full height above the top and the top itself.
        /// </summary>
        public static string BuildMatrixCodeHtml(double cornerRadius = 0)
        {
            var radius = Math.Max(0, cornerRadius).ToString("0.###", CultureInfo.InvariantCulture);
            // A plain constant rather than an interpolated string, so its braces are literal and
            // the radius is filled by replacing the __RADIUS__ marker instead.
            const string template = @"<!doctype html>
<html>
<head>
<meta charset=""utf-8"">
<style>
html, body {
  width: 100%;
  height: 100%;
  margin: 0;
  overflow: hidden;
  background: transparent;
}

body {
  pointer-events: none;
}

#matrix {
  position: fixed;
  inset: 0;
  overflow: hidden;
  border-radius: __RADIUS__px;
  opacity: 0;
  background: #000500;
  transition: opacity 180ms ease-out;
}

#matrix-canvas {
  display: block;
  width: 100%;
  height: 100%;
  border-radius: inherit;
}

.matrix-glow {
  position: absolute;
  inset: 0;
  border-radius: inherit;
  background:
    radial-gradient(circle at 50% -10%, rgba(0,255,120,0.12), transparent 0 30%, transparent 58%),
    linear-gradient(90deg, rgba(0,255,88,0.06), transparent 20%, transparent 80%, rgba(0,255,88,0.04));
  mix-blend-mode: screen;
  pointer-events: none;
}
</style>
</head>
<body>
<div id=""matrix"">
  <canvas id=""matrix-canvas""></canvas>
  <div class=""matrix-glow""></div>
</div>
<script>
(function () {
  var target = document.getElementById('matrix');
  var canvas = document.getElementById('matrix-canvas');
  var ctx = canvas.getContext('2d');
  var hidden = true;
  var width = 1;
  var height = 1;
  var dpr = 1;
  var fontSize = 15;
  var columns = 0;
  var drops = [];
  var frame = 0;
  var glyphs = '0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ#$%&@+-*/<>[]{}';

  window.__selmeliaSetThemeHidden = function (nextHidden) {
    hidden = !!nextHidden;
    if (target) {
      target.style.opacity = hidden ? '0' : '1';
    }
  };

  function resize() {
    width = Math.max(1, target.clientWidth || window.innerWidth || 1);
    height = Math.max(1, target.clientHeight || window.innerHeight || 1);
    dpr = Math.min(window.devicePixelRatio || 1, 2);
    canvas.width = Math.floor(width * dpr);
    canvas.height = Math.floor(height * dpr);
    canvas.style.width = width + 'px';
    canvas.style.height = height + 'px';
    ctx.setTransform(dpr, 0, 0, dpr, 0, 0);
    fontSize = Math.max(12, Math.min(18, Math.round(width / 28)));
    columns = Math.ceil(width / fontSize);
    drops = [];
    for (var i = 0; i < columns; i++) {
      drops[i] = Math.random() * -height / fontSize;
    }
    ctx.fillStyle = '#000500';
    ctx.fillRect(0, 0, width, height);
  }

  function draw() {
    requestAnimationFrame(draw);
    if (hidden) {
      return;
    }

    frame++;
    if (frame % 3 !== 0) {
      return;
    }

    ctx.fillStyle = 'rgba(0, 5, 0, 0.12)';
    ctx.fillRect(0, 0, width, height);
    ctx.font = fontSize + 'px Consolas, Lucida Console, monospace';
    ctx.textBaseline = 'top';

    for (var i = 0; i < columns; i++) {
      var x = i * fontSize;
      var y = drops[i] * fontSize;
      var ch = glyphs.charAt(Math.floor(Math.random() * glyphs.length));

      ctx.fillStyle = 'rgba(170, 255, 190, 0.85)';
      ctx.fillText(ch, x, y);
      ctx.fillStyle = 'rgba(0, 255, 80, 0.46)';
      ctx.fillText(ch, x, y + fontSize);

      if (y > height + Math.random() * 900) {
        drops[i] = Math.random() * -16;
      } else {
        drops[i] += 0.26 + Math.random() * 0.08;
      }
    }
  }

  if (window.ResizeObserver) {
    new ResizeObserver(resize).observe(target);
  }
  window.addEventListener('resize', resize, false);
  resize();
  window.__selmeliaSetThemeHidden(false);
  draw();
})();
</script>
</body>
</html>";

            // The only marker in this template; radius is already invariant-formatted, so the CSS
            // stays valid under any culture.
            return template.Replace("__RADIUS__", radius);
        }

        /// <summary>
        /// Builds a Three.js page that draws one shader on a 2 by 2 plane whose vertices are
        /// written directly in clip space, which is why a plain THREE.Camera suffices. The fragment
        /// shader warps coordinates through six sine and cosine passes and maps the result across a
        /// dark, mid and bright gold ramp with a radial falloff. Without THREE the page shows a
        /// static gradient instead. Unlike the template-based builders, it listens only to window
        /// resize, not to a ResizeObserver.
        /// </summary>
        public static string BuildMoltenGoldHtml(double cornerRadius = 0)
        {
            var radius = Math.Max(0, cornerRadius).ToString("0.###", CultureInfo.InvariantCulture);
            // Tried in order; this list checks the r128-named vendor file first, unlike the Ocean
            // Waves list.
            var threeScript = FindFirstExistingScriptName(
                "vendor/three-r128.min.js",
                "vendor/three.min.js",
                "vendor/three.js",
                "three.r128.min.js",
                "three.min.js",
                "three.js");
            // An empty tag makes the page take its showFallback path once the DOM is ready.
            var threeTag = string.IsNullOrWhiteSpace(threeScript)
                ? string.Empty
                : $@"<script src=""https://{ThemeHostName}/{threeScript}""></script>";

            // Interpolated, so literal braces in the CSS, JavaScript and GLSL are doubled. The
            // GLSL is inside a JavaScript template literal, so it is passed to three.js unchanged.
            return $@"<!doctype html>
<html>
<head>
<meta charset=""utf-8"">
<style>
html, body {{
  width: 100%;
  height: 100%;
  margin: 0;
  overflow: hidden;
  background: transparent;
}}

#molten-gold {{
  position: fixed;
  inset: 0;
  overflow: hidden;
  background: #050300;
  border-radius: {radius}px;
  opacity: 0;
  transition: opacity 180ms ease-out;
}}

#molten-gold canvas {{
  display: block;
  width: 100%;
  height: 100%;
  border-radius: inherit;
}}
</style>
</head>
<body>
<div id=""molten-gold""></div>
{threeTag}
<script>
(function () {{
  var target = document.getElementById('molten-gold');
  var scene;
  var camera;
  var renderer;
  var clock;
  var uniforms;
  var hidden = true;

  window.__selmeliaSetThemeHidden = function (nextHidden) {{
    hidden = !!nextHidden;
    if (target) {{
      target.style.opacity = hidden ? '0' : '1';
    }}
  }};

  function showFallback() {{
    target.style.background =
      'radial-gradient(circle at 28% 24%, rgba(255, 224, 128, 0.5), transparent 0 24%, transparent 38%), ' +
      'linear-gradient(135deg, #050300 0%, #2d1b03 44%, #8a6612 72%, #140b00 100%)';
    window.__selmeliaSetThemeHidden(false);
  }}

  function init() {{
    if (!window.THREE) {{
      showFallback();
      return;
    }}

    clock = new THREE.Clock();
    uniforms = {{
      u_time: {{ value: 1.0 }},
      u_resolution: {{ value: new THREE.Vector2(1, 1) }}
    }};

    scene = new THREE.Scene();
    camera = new THREE.Camera();

    renderer = new THREE.WebGLRenderer({{ antialias: true, alpha: true }});
    renderer.setPixelRatio(Math.min(window.devicePixelRatio || 1, 2));
    renderer.setClearColor(0x050300, 1);
    target.appendChild(renderer.domElement);

    setupMoltenSilk();
    window.addEventListener('resize', resize, false);
    resize();
    window.__selmeliaSetThemeHidden(false);
    animate();
  }}

  function setupMoltenSilk() {{
    var geometry = new THREE.PlaneGeometry(2, 2);
    var vertexShader = `
      varying vec2 vUv;
      void main() {{
        vUv = uv;
        gl_Position = vec4(position.xy, 0.0, 1.0);
      }}
    `;

    var fragmentShader = `
      uniform float u_time;
      uniform vec2 u_resolution;
      varying vec2 vUv;

      void main() {{
        vec2 uv = gl_FragCoord.xy / u_resolution.xy;
        uv.x *= u_resolution.x / u_resolution.y;

        vec2 p = uv * 4.0;
        float time = u_time * 0.4;

        for(int i = 1; i < 7; i++) {{
          vec2 newp = p;
          float fi = float(i);
          newp.x += 0.5 / fi * sin(fi * p.y + time + 0.3) + 0.5;
          newp.y += 0.5 / fi * cos(fi * p.x + time + 0.3) - 0.5;
          p = newp;
        }}

        float t = cos(p.x + p.y + 1.0) * 0.5 + 0.5;

        vec3 darkGold = vec3(0.4, 0.25, 0.0);
        vec3 midGold = vec3(0.85, 0.65, 0.15);
        vec3 brightGold = vec3(1.0, 0.9, 0.5);

        vec3 color;
        if (t < 0.5) {{
          color = mix(darkGold, midGold, t * 2.0);
        }} else {{
          color = mix(midGold, brightGold, (t - 0.5) * 2.0);
        }}

        float dist = distance(vUv, vec2(0.5));
        color *= smoothstep(0.8, 0.2, dist * 0.8);

        gl_FragColor = vec4(color, 1.0);
      }}
    `;

    var material = new THREE.ShaderMaterial({{
      uniforms: uniforms,
      vertexShader: vertexShader,
      fragmentShader: fragmentShader,
      depthWrite: false
    }});

    var plane = new THREE.Mesh(geometry, material);
    scene.add(plane);
  }}

  function resize() {{
    var width = Math.max(1, target.clientWidth || window.innerWidth || 1);
    var height = Math.max(1, target.clientHeight || window.innerHeight || 1);
    renderer.setSize(width, height, false);
    uniforms.u_resolution.value.set(width, height);
  }}

  function animate() {{
    requestAnimationFrame(animate);
    if (!renderer || hidden) {{
      return;
    }}

    uniforms.u_time.value = clock.getElapsedTime();
    renderer.render(scene, camera);
  }}

  if (document.readyState === 'loading') {{
    document.addEventListener('DOMContentLoaded', init);
  }} else {{
    init();
  }}
}})();
</script>
</body>
</html>";
        }

        /// <summary>
        /// Reuses the generic liquid metal page with grey-blue values. The last three arguments are
        /// GLSL vec3 component lists that are placed inside vec3(...) for the dark, mid and bright
        /// stops of the colour ramp.
        /// </summary>
        public static string BuildLiquidMercuryHtml(double cornerRadius = 0)
        {
            // The setup name becomes a JavaScript function name in the page, so it must be a valid
            // identifier and differ from the page's other function names.
            return BuildLiquidMetalShaderHtml(
                cornerRadius,
                "liquid-mercury",
                "Liquid Mercury",
                "#050508",
                "0x050508",
                "radial-gradient(circle at 30% 24%, rgba(240, 244, 255, 0.36), transparent 0 24%, transparent 40%), linear-gradient(135deg, #050508 0%, #22242e 44%, #8b8f9c 72%, #08080c 100%)",
                "setupLiquidMercury",
                "0.15, 0.15, 0.2",
                "0.5, 0.5, 0.55",
                "0.9, 0.9, 1.0");
        }

        /// <summary>
        /// Same shader page with green stops. The element id "electric-lime" is used both as the
        /// CSS id selector and in getElementById.
        /// </summary>
        public static string BuildElectricLimeHtml(double cornerRadius = 0)
        {
            return BuildLiquidMetalShaderHtml(
                cornerRadius,
                "electric-lime",
                "Electric Lime",
                "#020500",
                "0x020500",
                "radial-gradient(circle at 30% 24%, rgba(180, 255, 78, 0.38), transparent 0 24%, transparent 40%), linear-gradient(135deg, #020500 0%, #0b2500 44%, #48a800 72%, #041000 100%)",
                "setupElectricLime",
                "0.0, 0.2, 0.0",
                "0.3, 0.9, 0.0",
                "0.7, 1.0, 0.3");
        }

        /// <summary>
        /// Builds a Three.js rain scene of 150 line segments. Their lengths, opacities, positions
        /// and speeds come from a sine-based hash of the index, so the starting layout is the same
        /// on every load. Each visible frame moves a streak down by its speed of 0.28 to 0.83 units
        /// and right by 0.06. A streak below y -30 respawns at y 30 to 50, with x and z hashed from
        /// the frame count. Motion is counted per frame, not per second, so a frame rate limit
        /// slows the rain.
        /// </summary>
        public static string BuildRainyDayHtml(double cornerRadius = 0)
        {
            var radius = Math.Max(0, cornerRadius).ToString("0.###", CultureInfo.InvariantCulture);
            // Same candidate order as the other three.js builders, so all of them pick the same
            // file when several exist.
            var threeScript = FindFirstExistingScriptName(
                "vendor/three-r128.min.js",
                "vendor/three.min.js",
                "vendor/three.js",
                "three.r128.min.js",
                "three.min.js",
                "three.js");
            // The tag is placed at the __THREE_TAG__ marker, after the canvas markup and before
            // the inline script that needs THREE.
            var threeTag = string.IsNullOrWhiteSpace(threeScript)
                ? string.Empty
                : $@"<script src=""https://{ThemeHostName}/{threeScript}""></script>";

            // Non-interpolated template with two markers, so the JavaScript inside can use
            // ordinary single braces.
            const string template = @"<!doctype html>
<html>
<head>
<meta charset=""utf-8"">
<style>
html, body {
  width: 100%;
  height: 100%;
  margin: 0;
  overflow: hidden;
  background: transparent;
}

body {
  pointer-events: none;
}

#rainy-day {
  position: fixed;
  inset: 0;
  overflow: hidden;
  border-radius: __RADIUS__px;
  opacity: 0;
  background:
    radial-gradient(circle at 20% 12%, rgba(210, 232, 255, 0.2), transparent 0 18%, transparent 32%),
    radial-gradient(circle at 82% 6%, rgba(151, 188, 218, 0.15), transparent 0 22%, transparent 36%),
    linear-gradient(180deg, #06111a 0%, #10283a 48%, #305472 100%);
  transition: opacity 180ms ease-out;
  pointer-events: none;
}

#rain-canvas {
  display: block;
  width: 100%;
  height: 100%;
}

.rain-vignette {
  position: absolute;
  inset: 0;
  border-radius: inherit;
  background:
    radial-gradient(ellipse at 50% -8%, rgba(210, 230, 255, 0.2), transparent 0 28%, transparent 52%),
    linear-gradient(90deg, rgba(255, 255, 255, 0.055), transparent 16%, transparent 66%, rgba(255, 255, 255, 0.045)),
    linear-gradient(180deg, transparent 0%, rgba(2, 8, 18, 0.18) 72%, rgba(2, 8, 18, 0.36) 100%);
  pointer-events: none;
}
</style>
</head>
<body>
<div id=""rainy-day"">
  <canvas id=""rain-canvas""></canvas>
  <div class=""rain-vignette""></div>
</div>
__THREE_TAG__
<script>
(function () {
  var target = document.getElementById('rainy-day');
  var canvas = document.getElementById('rain-canvas');
  var renderer;
  var scene;
  var camera;
  var streaks = [];
  var streakMeshes = [];
  var frame = 0;
  var hidden = true;
  var resizeObserver;

  window.__selmeliaSetThemeHidden = function (nextHidden) {
    hidden = !!nextHidden;
    if (target) {
      target.style.opacity = hidden ? '0' : '1';
    }
  };

  function random(seed) {
    var x = Math.sin(seed) * 10000;
    return x - Math.floor(x);
  }

  function showFallback() {
    if (target) {
      target.style.background =
        'radial-gradient(circle at 22% 10%, rgba(170, 205, 235, 0.2), transparent 0 20%, transparent 42%), ' +
        'linear-gradient(180deg, #060c18 0%, #10283a 50%, #305472 100%)';
    }
    window.__selmeliaSetThemeHidden(false);
  }

  function resize() {
    if (!renderer || !camera || !target) {
      return;
    }

    var width = Math.max(1, target.clientWidth || window.innerWidth || 1);
    var height = Math.max(1, target.clientHeight || window.innerHeight || 1);
    renderer.setSize(width, height, false);
    camera.aspect = width / height;
    camera.updateProjectionMatrix();
  }

  function buildStreaks(count) {
    for (var i = 0; i < streakMeshes.length; i++) {
      scene.remove(streakMeshes[i]);
    }

    streakMeshes = [];
    streaks = [];

    for (var j = 0; j < count; j++) {
      var len = 0.8 + random(j * 13.7 + 1.1) * 1.8;
      var geometry = new THREE.BufferGeometry();
      geometry.setAttribute('position', new THREE.BufferAttribute(new Float32Array([0, 0, 0, 0, -len, 0]), 3));

      var material = new THREE.LineBasicMaterial({
        color: 0x7aaff0,
        transparent: true,
        opacity: 0.35 + random(j * 19.3 + 2.2) * 0.3
      });

      var mesh = new THREE.LineSegments(geometry, material);
      mesh.position.set(
        (random(j * 29.5 + 3.3) - 0.5) * 70,
        (random(j * 31.7 + 4.4) - 0.5) * 55 + 10,
        (random(j * 43.1 + 5.5) - 0.5) * 60);

      scene.add(mesh);
      streaks.push({
        mesh: mesh,
        speed: 0.28 + random(j * 47.9 + 6.6) * 0.55
      });
      streakMeshes.push(mesh);
    }
  }

  function init() {
    if (!window.THREE || !canvas) {
      showFallback();
      return;
    }

    renderer = new THREE.WebGLRenderer({ canvas: canvas, antialias: true, alpha: false });
    renderer.setPixelRatio(Math.min(window.devicePixelRatio || 1, 2));
    renderer.setClearColor(0x060c18, 1);

    scene = new THREE.Scene();
    scene.fog = new THREE.FogExp2(0x060c18, 0.018);

    camera = new THREE.PerspectiveCamera(70, 1, 0.1, 300);
    camera.position.set(0, 4, 28);

    var ambient = new THREE.AmbientLight(0x102040, 1);
    scene.add(ambient);

    var point = new THREE.PointLight(0x3060a0, 2, 80);
    point.position.set(0, 10, 0);
    scene.add(point);

    buildStreaks(150);

    if (window.ResizeObserver) {
      resizeObserver = new ResizeObserver(resize);
      resizeObserver.observe(target);
    }

    window.addEventListener('resize', resize, false);
    resize();
    window.__selmeliaSetThemeHidden(false);
    animate();
  }

  function animate() {
    requestAnimationFrame(animate);

    if (!renderer || hidden) {
      return;
    }

    frame++;
    var windX = 0.06;

    for (var i = 0; i < streaks.length; i++) {
      var streak = streaks[i];
      streak.mesh.position.y -= streak.speed;
      streak.mesh.position.x += windX;

      if (streak.mesh.position.y < -30) {
        streak.mesh.position.y = 30 + random(frame * 0.5 + i * 3.1) * 20;
        streak.mesh.position.x = (random(frame * 0.7 + i * 5.2) - 0.5) * 70;
        streak.mesh.position.z = (random(frame * 0.9 + i * 7.3) - 0.5) * 60;
      }
    }

    camera.position.x = Math.sin(frame * 0.0015) * 2;
    renderer.render(scene, camera);
  }

  if (document.readyState === 'loading') {
    document.addEventListener('DOMContentLoaded', init);
  } else {
    init();
  }
})();
</script>
</body>
</html>";

            // The markers are distinct and neither replacement value contains the other marker, so
            // the order of these two calls does not change the result.
            return template
                .Replace("__RADIUS__", radius)
                .Replace("__THREE_TAG__", threeTag);
        }

        /// <summary>
        /// Builds a Three.js star field with three point layers of 3000, 2000 and 1000 points, each
        /// using a 16 by 16 radial gradient texture drawn with additive blending. Point positions
        /// fill a cube 2000 units wide, and each layer is shifted in depth by its zOffset. Seeds
        /// from the sine hash keep the layout the same on every load. Each visible frame sets the
        /// layer rotations from elapsed time rather than adding to them, so a hidden period resumes
        /// at the angle for the current time.
        /// </summary>
        public static string BuildDeepSpaceHtml(double cornerRadius = 0)
        {
            var radius = Math.Max(0, cornerRadius).ToString("0.###", CultureInfo.InvariantCulture);
            // Same Three.js candidate list as the other builders.
            var threeScript = FindFirstExistingScriptName(
                "vendor/three-r128.min.js",
                "vendor/three.min.js",
                "vendor/three.js",
                "three.r128.min.js",
                "three.min.js",
                "three.js");
            // Empty when nothing is found, which sends init to showFallback.
            var threeTag = string.IsNullOrWhiteSpace(threeScript)
                ? string.Empty
                : $@"<script src=""https://{ThemeHostName}/{threeScript}""></script>";

            // Non-interpolated template; radius and the script tag are the only markers.
            const string template = @"<!doctype html>
<html>
<head>
<meta charset=""utf-8"">
<style>
html, body {
  width: 100%;
  height: 100%;
  margin: 0;
  overflow: hidden;
  background: transparent;
}

body {
  pointer-events: none;
}

#deep-space {
  position: fixed;
  inset: 0;
  overflow: hidden;
  border-radius: __RADIUS__px;
  opacity: 0;
  background:
    radial-gradient(circle at 20% 18%, rgba(66, 252, 241, 0.16), transparent 0 16%, transparent 36%),
    radial-gradient(circle at 76% 12%, rgba(120, 150, 255, 0.12), transparent 0 18%, transparent 42%),
    #000;
  transition: opacity 180ms ease-out;
  pointer-events: none;
}

#deep-space canvas {
  display: block;
  width: 100%;
  height: 100%;
  border-radius: inherit;
}

.space-vignette {
  position: absolute;
  inset: 0;
  border-radius: inherit;
  background:
    radial-gradient(ellipse at 50% 50%, transparent 0 48%, rgba(0, 0, 0, 0.36) 100%),
    linear-gradient(180deg, rgba(0, 8, 20, 0.08), rgba(0, 0, 0, 0.2));
  pointer-events: none;
}
</style>
</head>
<body>
<div id=""deep-space"">
  <div id=""canvas-container""></div>
  <div class=""space-vignette""></div>
</div>
__THREE_TAG__
<script>
(function () {
  var target = document.getElementById('deep-space');
  var container = document.getElementById('canvas-container');
  var scene;
  var camera;
  var renderer;
  var clock;
  var layer1;
  var layer2;
  var layer3;
  var hidden = true;
  var resizeObserver;

  window.__selmeliaSetThemeHidden = function (nextHidden) {
    hidden = !!nextHidden;
    if (target) {
      target.style.opacity = hidden ? '0' : '1';
    }
  };

  function random(seed) {
    var x = Math.sin(seed) * 10000;
    return x - Math.floor(x);
  }

  function showFallback() {
    if (target) {
      target.style.background =
        'radial-gradient(circle at 22% 18%, rgba(66, 252, 241, 0.16), transparent 0 18%, transparent 42%), ' +
        'radial-gradient(circle at 78% 14%, rgba(120, 150, 255, 0.12), transparent 0 20%, transparent 44%), #000';
    }
    window.__selmeliaSetThemeHidden(false);
  }

  function createStarTexture(color) {
    var starCanvas = document.createElement('canvas');
    starCanvas.width = 16;
    starCanvas.height = 16;

    var context = starCanvas.getContext('2d');
    var gradient = context.createRadialGradient(8, 8, 0, 8, 8, 8);
    gradient.addColorStop(0, 'rgba(255,255,255,1)');
    gradient.addColorStop(0.2, 'rgba(255,255,255,1)');
    gradient.addColorStop(0.5, color);
    gradient.addColorStop(1, 'rgba(0,0,0,0)');
    context.fillStyle = gradient;
    context.fillRect(0, 0, 16, 16);

    return new THREE.CanvasTexture(starCanvas);
  }

  function createStarLayer(count, size, color, zOffset, seedBase) {
    var geometry = new THREE.BufferGeometry();
    var vertices = new Float32Array(count * 3);

    for (var i = 0; i < count; i++) {
      vertices[i * 3] = (random(seedBase + i * 3.1) - 0.5) * 2000;
      vertices[i * 3 + 1] = (random(seedBase + i * 5.3) - 0.5) * 2000;
      vertices[i * 3 + 2] = (random(seedBase + i * 7.7) - 0.5) * 2000 - zOffset;
    }

    geometry.setAttribute('position', new THREE.BufferAttribute(vertices, 3));

    var material = new THREE.PointsMaterial({
      size: size,
      map: createStarTexture(color),
      transparent: true,
      blending: THREE.AdditiveBlending,
      depthWrite: false
    });

    var points = new THREE.Points(geometry, material);
    scene.add(points);
    return points;
  }

  function resize() {
    if (!renderer || !camera || !target) {
      return;
    }

    var width = Math.max(1, target.clientWidth || window.innerWidth || 1);
    var height = Math.max(1, target.clientHeight || window.innerHeight || 1);
    renderer.setSize(width, height, false);
    camera.aspect = width / height;
    camera.updateProjectionMatrix();
  }

  function init() {
    if (!window.THREE || !container) {
      showFallback();
      return;
    }

    scene = new THREE.Scene();
    scene.fog = new THREE.FogExp2(0x000000, 0.001);

    camera = new THREE.PerspectiveCamera(75, 1, 0.1, 2000);
    camera.position.z = 100;

    renderer = new THREE.WebGLRenderer({ antialias: true, alpha: false });
    renderer.setPixelRatio(Math.min(window.devicePixelRatio || 1, 2));
    renderer.setClearColor(0x000000, 1);
    container.appendChild(renderer.domElement);

    layer1 = createStarLayer(3000, 3, 'rgba(150, 200, 255, 1)', 0, 11.1);
    layer2 = createStarLayer(2000, 1.5, 'rgba(255, 200, 150, 0.8)', 500, 37.7);
    layer3 = createStarLayer(1000, 5, 'rgba(255, 255, 255, 0.9)', -200, 71.3);

    clock = new THREE.Clock();

    if (window.ResizeObserver) {
      resizeObserver = new ResizeObserver(resize);
      resizeObserver.observe(target);
    }

    window.addEventListener('resize', resize, false);
    resize();
    window.__selmeliaSetThemeHidden(false);
    animate();
  }

  function animate() {
    requestAnimationFrame(animate);

    if (!renderer || hidden) {
      return;
    }

    var time = clock.getElapsedTime();

    layer1.rotation.y = time * 0.01;
    layer2.rotation.y = time * 0.015;
    layer2.rotation.x = time * 0.005;
    layer3.rotation.z = time * 0.002;

    renderer.render(scene, camera);
  }

  if (document.readyState === 'loading') {
    document.addEventListener('DOMContentLoaded', init);
  } else {
    init();
  }
})();
</script>
</body>
</html>";

            // Fills the two markers in the same way as the rain page.
            return template
                .Replace("__RADIUS__", radius)
                .Replace("__THREE_TAG__", threeTag);
        }

        /// <summary>
        /// Supplies a theme function to the shared three.js host page. Its update first draws a
        /// separate gradient background scene with autoClear on, then turns autoClear off, so the
        /// host's following render of the main scene adds 1400 slowly rotating stars on top without
        /// clearing. Its dispose turns autoClear back on.
        /// </summary>
        public static string BuildCosmosMeteorFieldHtml(double cornerRadius = 0)
        {
            // The create call is evaluated inside the host page, where THREE, scene, renderer and
            // the size object s are in scope.
            return BuildThreeCanvasThemeHtml(
                cornerRadius,
                "Cosmos Meteor Field",
                "linear-gradient(180deg, #070414 0%, #140a26 62%, #070413 100%)",
                @"
function cosmos_meteor_field(THREE, scene, renderer, size) {
  const cam=new THREE.PerspectiveCamera(65, size.w/size.h, 0.1, 1000); cam.position.set(0,0,12);
  const bg=new THREE.Mesh(new THREE.PlaneGeometry(2,2), new THREE.ShaderMaterial({depthWrite:false,
    vertexShader:`varying vec2 vUv;void main(){vUv=uv;gl_Position=vec4(position.xy,0.0,1.0);}`,
    fragmentShader:`varying vec2 vUv;void main(){vec3 c=mix(vec3(0.03,0.02,0.07),vec3(0.10,0.04,0.16),vUv.y);
      c+=vec3(0.18,0.06,0.22)*pow(max(0.0,1.0-distance(vUv,vec2(0.35,0.6))*1.1),2.0);gl_FragColor=vec4(c,1.0);}`}));
  const bgScene=new THREE.Scene(); bgScene.add(bg); const bgCam=new THREE.OrthographicCamera(-1,1,1,-1,0,1);
  const N=1400, pos=new Float32Array(N*3);
  for(let i=0;i<N;i++){pos[i*3]=(Math.random()-0.5)*70;pos[i*3+1]=(Math.random()-0.5)*46;pos[i*3+2]=(Math.random()-0.5)*22-5;}
  const sg=new THREE.BufferGeometry(); sg.setAttribute('position',new THREE.BufferAttribute(pos,3));
  const stars=new THREE.Points(sg,new THREE.PointsMaterial({color:0xddeaff,size:0.07,transparent:true,opacity:0.85})); scene.add(stars);
  return { camera:cam,
    update(t,dt){ stars.rotation.z+=dt*0.01; renderer.autoClear=true; renderer.render(bgScene,bgCam); renderer.autoClear=false; },
    resize(w,h){cam.aspect=w/h;cam.updateProjectionMatrix();},
    dispose(){renderer.autoClear=true;sg.dispose();stars.material.dispose();bg.geometry.dispose();bg.material.dispose();} };
}",
                "cosmos_meteor_field(THREE, scene, renderer, s)");
        }

        /// <summary>
        /// Builds a full-screen shader sky through the fsQuad helper. The sky gradient has a warm
        /// glow placed near (0.62, 0.30), and clouds come from two fbm layers that scroll left at
        /// 0.05 units per second. The cloud mask is limited to a band of heights by two smoothsteps
        /// on uv.y.
        /// </summary>
        public static string BuildSunsetCloudDriftHtml(double cornerRadius = 0)
        {
            // Provides NOISE and fsQuad, both of which the script below calls. It must be
            // prepended once, because NOISE is a const and a second declaration in the same scope
            // is a syntax error.
            var shaderHeader = BuildNoiseShaderPrelude();

            var sunsetThemeScript = shaderHeader + @"
function sunset_clouds(THREE, scene, renderer, size) {
  return fsQuad(THREE, scene, size, NOISE + `
    precision highp float; varying vec2 vUv; uniform float uTime; uniform float uAspect;
    void main(){
      vec2 uv=vUv;
      vec3 sky=mix(vec3(0.99,0.66,0.36), vec3(0.80,0.33,0.46), smoothstep(0.0,0.6,uv.y));
      sky=mix(sky, vec3(0.20,0.13,0.34), smoothstep(0.55,1.0,uv.y));
      vec2 sp=(uv-vec2(0.62,0.30)); sp.x*=uAspect;
      sky+=vec3(1.0,0.8,0.5)*pow(max(0.0,1.0-length(sp)*1.5),3.0)*0.6;
      vec2 cp=vec2(uv.x*uAspect*2.2 - uTime*0.05, uv.y*3.2);
      float clouds=fbm(cp)*0.8+fbm(cp*2.0+5.0)*0.3;
      float mask=smoothstep(0.55,0.95,clouds)*smoothstep(0.05,0.4,uv.y)*smoothstep(1.0,0.5,uv.y);
      vec3 cloudCol=mix(vec3(0.5,0.25,0.38), vec3(1.0,0.85,0.6), 0.6);
      vec3 col=mix(sky, cloudCol, mask*0.8);
      gl_FragColor=vec4(col,1.0);
    }`);
}";

            // Uses the opaque canvas, so the fallback gradient is also the host element's
            // background while the page loads.
            return BuildThreeCanvasThemeHtml(
                cornerRadius,
                "Sunset Cloud Drift",
                "linear-gradient(180deg, #fc9f58 0%, #cc5473 58%, #332157 100%)",
                sunsetThemeScript,
                "sunset_clouds(THREE, scene, renderer, s)");
        }

        /// <summary>
        /// Builds a backdrop with moving nebula noise, 900 rotating stars and 30 additive streak
        /// meshes drawn from a shared canvas texture. Each streak starts up to three seconds late
        /// and stays hidden until then. It then moves down and left at 0.73 times its speed of 8 to
        /// 17 units per second on each axis. Below y -15 it is given a new start, size, opacity,
        /// colour and a delay of up to two seconds.
        /// </summary>
        public static string BuildMeteorShowerDenseHtml(double cornerRadius = 0)
        {
            // Supplies NOISE and fbm for the backdrop shader string below.
            var shaderHeader = BuildNoiseShaderPrelude();
            // Supplies makeBackdrop, whose render clears and draws the nebula before the host
            // draws the stars and streaks on top.
            var backdropHelper = BuildBackdropShaderHelper();
            var meteorThemeScript = shaderHeader + backdropHelper + @"
function makeStreak(THREE, neutral) {
  const c=document.createElement('canvas'); c.width=128; c.height=12; const x=c.getContext('2d');
  const g=x.createLinearGradient(0,0,128,0);
  g.addColorStop(0,'rgba(255,255,255,0)');
  g.addColorStop(0.8, neutral?'rgba(255,255,255,0.32)':'rgba(160,200,255,0.30)');
  g.addColorStop(1,'rgba(255,255,255,1)');
  x.fillStyle=g; x.fillRect(0,4,128,4);
  return new THREE.CanvasTexture(c);
}

function meteor_aurora(THREE, scene, renderer, size) {
  const cam=new THREE.PerspectiveCamera(64, size.w/size.h, 0.1, 1000); cam.position.set(0,0,12);
  const bdUni={uT:{value:0}};
  const bd=makeBackdrop(THREE, `${NOISE} varying vec2 vUv; uniform float uT;
    void main(){ vec3 c=mix(vec3(0.01,0.03,0.06),vec3(0.03,0.05,0.12),vUv.y);
      float neb=fbm(vUv*3.0+vec2(uT*0.01,0.0));
      c+=mix(vec3(0.05,0.18,0.16),vec3(0.10,0.06,0.20),vUv.x)*smoothstep(0.5,0.95,neb)*0.6;
      gl_FragColor=vec4(c,1.0);} `, bdUni);
  const N=900, pos=new Float32Array(N*3);
  for(let i=0;i<N;i++){pos[i*3]=(Math.random()-0.5)*70;pos[i*3+1]=(Math.random()-0.5)*46;pos[i*3+2]=(Math.random()-0.5)*20-5;}
  const sg=new THREE.BufferGeometry(); sg.setAttribute('position',new THREE.BufferAttribute(pos,3));
  const stars=new THREE.Points(sg,new THREE.PointsMaterial({color:0xeafff5,size:0.07,transparent:true,opacity:0.85})); scene.add(stars);
  const palette=[0x6fffd0,0x8fb4ff,0xc79bff,0x7df0ff,0xa6ff9c];
  const tex=makeStreak(THREE,true); const meteors=[]; const M=30;
  for(let i=0;i<M;i++){ const m=new THREE.Mesh(new THREE.PlaneGeometry(3.1,0.26),
      new THREE.MeshBasicMaterial({map:tex,color:palette[i%palette.length],transparent:true,blending:THREE.AdditiveBlending,depthWrite:false}));
    m.rotation.z=-Math.PI*0.75; scene.add(m);
    const o={mesh:m,reset(){m.position.set(6+Math.random()*20,12+Math.random()*10,(Math.random()-0.5)*8);
      o.sp=8+Math.random()*9; const s=0.45+Math.random()*1.0; m.scale.set(s,s,1); m.material.opacity=0.35+Math.random()*0.55;
      m.material.color.setHex(palette[Math.floor(Math.random()*palette.length)]);}};
    o.reset(); o.delay=Math.random()*3; meteors.push(o);}
  return { camera:cam,
    update(t,dt){ bdUni.uT.value=t; stars.rotation.z+=dt*0.008;
      for(const o of meteors){ if(o.delay>0){o.delay-=dt;o.mesh.visible=false;continue;} o.mesh.visible=true;
        o.mesh.position.x-=o.sp*dt*0.73; o.mesh.position.y-=o.sp*dt*0.73;
        if(o.mesh.position.y<-15){o.reset();o.delay=Math.random()*2;} }
      bd.render(renderer); },
    resize(w,h){cam.aspect=w/h;cam.updateProjectionMatrix();},
    dispose(){sg.dispose();stars.material.dispose();tex.dispose();
      meteors.forEach(o=>{o.mesh.geometry.dispose();o.mesh.material.dispose();});bd.dispose(renderer);} };
}";

            // The display name goes to the shared builder; the visible result depends only on the
            // script and the fallback gradient.
            return BuildThreeCanvasThemeHtml(
                cornerRadius,
                "Meteor Shower Aurora Streaks",
                "linear-gradient(180deg, #01060a 0%, #07111b 54%, #130a24 100%)",
                meteorThemeScript,
                "meteor_aurora(THREE, scene, renderer, s)");
        }

        /// <summary>
        /// Builds a domain-warped fbm field. A vector q from two time-shifted fbm samples offsets
        /// the main sample, and the result is mapped from deep through mid to highlight green, with
        /// extra highlight where q.x is high.
        /// </summary>
        public static string BuildEmeraldFlowHtml(double cornerRadius = 0)
        {
            // Only the noise prelude is needed here, because fsQuad draws the single pass and no
            // backdrop is used.
            var shaderHeader = BuildNoiseShaderPrelude();
            var emeraldThemeScript = shaderHeader + @"
function emerald_flow(THREE, scene, renderer, size) {
  return fsQuad(THREE, scene, size, NOISE + `
    precision highp float; varying vec2 vUv; uniform float uTime; uniform float uAspect;
    void main(){
      vec2 uv=vUv; uv.x*=uAspect;
      vec2 q=vec2(fbm(uv*2.0+uTime*0.06), fbm(uv*2.0+vec2(5.2,1.3)-uTime*0.05));
      float n=fbm(uv*2.2 + q*1.8 + vec2(0.0,uTime*0.04));
      vec3 deep=vec3(0.01,0.10,0.08);
      vec3 mid=vec3(0.04,0.42,0.28);
      vec3 hi=vec3(0.35,0.95,0.62);
      vec3 col=mix(deep,mid,smoothstep(0.25,0.6,n));
      col=mix(col,hi,smoothstep(0.62,0.82,n)*0.8);
      col+=hi*pow(smoothstep(0.7,0.95,q.x),2.0)*0.25;
      gl_FragColor=vec4(col,1.0);
    }`);
}";

            // Rendered through the shared host page with the opaque canvas.
            return BuildThreeCanvasThemeHtml(
                cornerRadius,
                "Emerald Flowing Marble",
                "linear-gradient(135deg, #02140f 0%, #073828 54%, #1f7d52 100%)",
                emeraldThemeScript,
                "emerald_flow(THREE, scene, renderer, s)");
        }

        /// <summary>
        /// Builds a sea using buildSea with a fixed daytime sky and fixed water colours. resize is
        /// called straight away because buildSea creates its camera with an aspect of 1, and the
        /// host calls resize only after the create call returns.
        /// </summary>
        public static string BuildOceanSurfaceHtml(double cornerRadius = 0)
        {
            // Includes the noise prelude, the backdrop helper and buildSea together, so this page
            // needs no other helper.
            var shaderHeader = BuildOceanSeaShaderPrelude();

            var oceanThemeScript = shaderHeader + @"
function ocean_wave_plus(THREE, scene, renderer, size) {
  const r=buildSea(THREE, scene, renderer, {
    sky:`varying vec2 vUv;void main(){ vec3 c=mix(vec3(0.82,0.91,0.97), vec3(0.40,0.62,0.85), vUv.y);
      vec2 s=vUv-vec2(0.5,0.85); float d=length(vec2(s.x*1.4,s.y));
      c+=vec3(1.0,0.97,0.86)*pow(max(0.0,1.0-d*1.3),3.0)*0.85;
      c=mix(c, vec3(1.0,0.99,0.93), smoothstep(0.05,0.034,d));
      c+=vec3(1.0)*pow(max(0.0,1.0-distance(vUv,vec2(0.3,0.62))*1.5),6.0)*0.15;
      gl_FragColor=vec4(c,1.0);}`,
    deep:[0.02,0.16,0.33], shallow:[0.10,0.46,0.62], spec:[1.0,0.98,0.9], haze:[0.66,0.80,0.92], sunDir:[0.0,0.55,0.55], specPow:90
  });
  r.resize(size.w,size.h);
  return r;
}";

            // The gradient is shown only until Three.js starts, or permanently if it cannot load.
            return BuildThreeCanvasThemeHtml(
                cornerRadius,
                "Ocean Wave Surface+",
                "linear-gradient(180deg, #5f9fce 0%, #20649a 45%, #07375f 100%)",
                oceanThemeScript,
                "ocean_wave_plus(THREE, scene, renderer, s)");
        }

        /// <summary>
        /// Builds a sky and sea whose colours follow the local clock. The sea mesh and shaders are
        /// built here with uniforms rather than through buildSea, so moonlight and star glints can
        /// be added. Every frame reads the current hour with fractions, for example 18:30 gives
        /// 18.5, and applies the interpolated palette, sun and moon before drawing the sky backdrop
        /// behind the sea.
        /// </summary>
        public static string BuildOceanDayCycleHtml(double cornerRadius = 0)
        {
            // Both helpers are needed: the sea shader uses NOISE and fbm, and the sky is drawn
            // with makeBackdrop.
            var shaderHeader = BuildNoiseShaderPrelude() + BuildBackdropShaderHelper();

            // Keyframes sit at hours 0, 5, 7, 12, 17, 19, 21 and 24, and the 24 entry repeats the
            // 0 entry so midnight blends without a jump. For example hour 18 falls between 17 and
            // 19 with t=0.5. In apply, sunAlt is -cos(hour/24·2π): at hour 6 it is 0, sunX is 0.1
            // and sunY 0.6, and sunUp is smoothstep(-0.08, 0.04, 0), about 0.74. The moon takes
            // the mirrored position. By night the specular colour is fixed blue, and the light
            // height never drops below 0.06.
            var dayCycleThemeScript = shaderHeader + @"
function ocean_daycycle(THREE, scene, renderer, size) {
  const skyUni={ uSkyTop:{value:new THREE.Color()}, uSkyBot:{value:new THREE.Color()}, uSunCol:{value:new THREE.Color()},
    uSunPos:{value:new THREE.Vector2(0.5,0.6)}, uSunUp:{value:0}, uMoonPos:{value:new THREE.Vector2(0.5,0.6)}, uMoonUp:{value:0},
    uStars:{value:0}, uAspect:{value:size.w/size.h}, uTime:{value:0} };
  const bd=makeBackdrop(THREE, `
    precision highp float; varying vec2 vUv;
    uniform vec3 uSkyTop,uSkyBot,uSunCol; uniform vec2 uSunPos,uMoonPos;
    uniform float uAspect,uSunUp,uMoonUp,uStars,uTime;
    float h21(vec2 p){return fract(sin(dot(p,vec2(41.3,289.1)))*43758.5453);}
    vec2 h22(vec2 p){return vec2(h21(p+17.17),h21(p+93.31));}
    float starLayer(vec2 p,float scale,float threshold,float baseSize,float twinkleSpeed){
      vec2 gp=p*scale; vec2 id=floor(gp); vec2 f=fract(gp)-0.5;
      f-=(h22(id)-0.5)*0.72;
      float seed=h21(id);
      float present=step(threshold,seed);
      float size=baseSize*mix(0.55,1.55,h21(id+7.31));
      float d=length(f);
      float core=1.0-smoothstep(0.0,size,d);
      float bloom=(1.0-smoothstep(0.0,size*4.0,d))*0.20;
      float flareChance=step(0.92,h21(id+19.7));
      float shortX=(1.0-smoothstep(0.0,size*0.26,abs(f.y))) * (1.0-smoothstep(0.0,size*3.4,abs(f.x)));
      float shortY=(1.0-smoothstep(0.0,size*0.26,abs(f.x))) * (1.0-smoothstep(0.0,size*3.4,abs(f.y)));
      float flare=(shortX+shortY)*0.13*flareChance;
      float tw=0.74+0.26*sin(uTime*twinkleSpeed+seed*57.0);
      return present*(core+bloom+flare)*tw;
    }
    void main(){
      vec3 c=mix(uSkyBot,uSkyTop,vUv.y);
      if(uStars>0.01){
        vec2 p=vUv*vec2(uAspect,1.0);
        float field=0.0;
        field+=starLayer(p+vec2(0.0,uTime*0.0007),36.0,0.962,0.030,1.0);
        field+=starLayer(p+vec2(12.3,4.1),74.0,0.985,0.026,1.7);
        field+=starLayer(p+vec2(2.7,9.4),130.0,0.994,0.021,2.4);
        vec3 starTint=mix(vec3(0.62,0.72,0.98),vec3(1.0,0.94,0.76),h21(floor(p*22.0)));
        c+=starTint*field*uStars*smoothstep(0.12,0.62,vUv.y);
      }
      vec2 sp=vUv-uSunPos; sp.x*=uAspect; float ds=length(sp);
      float sun=exp(-ds*ds*18.0)*0.92 + exp(-ds*ds*88.0)*0.32;
      c+=uSunCol*sun*uSunUp;
      vec2 mp=vUv-uMoonPos; mp.x*=uAspect; float dm=length(mp);
      vec3 moonc=vec3(0.86,0.91,1.0);
      c+=moonc*pow(max(0.0,1.0-dm*3.0),4.0)*0.55*uMoonUp;
      c=mix(c, vec3(0.95,0.97,1.0), smoothstep(0.034,0.027,dm)*uMoonUp);
      gl_FragColor=vec4(c,1.0);
    }`, skyUni);

  const seaUni={ uTime:{value:0}, uSpecPow:{value:90}, uAmbient:{value:1.0},
    uDeep:{value:new THREE.Color()}, uShallow:{value:new THREE.Color()}, uHaze:{value:new THREE.Color()},
    uSpec:{value:new THREE.Color()}, uSunDir:{value:new THREE.Vector3(0,0.5,0.55)},
    uNight:{value:0}, uMoonUp:{value:0}, uStars:{value:0}, uMoonX:{value:0.5} };
  const seaMat=new THREE.ShaderMaterial({uniforms:seaUni, side:THREE.DoubleSide,
    vertexShader:`uniform float uTime; varying vec3 vW; varying vec3 vN; varying float vFog;
      float h(vec2 p){ return sin(p.x*0.42+uTime*0.85)*0.42 + sin(p.y*0.58+uTime*0.66)*0.30 + sin((p.x*0.5+p.y*0.4)+uTime*0.5)*0.16; }
      void main(){ vec3 p=position; float H=h(p.xy); p.z=H; vW=p;
        float e=0.28; float hx=h(p.xy+vec2(e,0.0)), hy=h(p.xy+vec2(0.0,e));
        vN=normalize(vec3(-(hx-H)/e,-(hy-H)/e,1.0));
        vec4 mv=modelViewMatrix*vec4(p,1.0); vFog=smoothstep(20.0,54.0,-mv.z);
        gl_Position=projectionMatrix*mv; }`,
    fragmentShader: NOISE + `
      precision highp float; uniform float uTime,uSpecPow,uAmbient,uNight,uMoonUp,uStars,uMoonX; uniform vec3 uDeep,uShallow,uHaze,uSpec,uSunDir;
      varying vec3 vW; varying vec3 vN; varying float vFog;
      void main(){
        float detail=1.0-vFog;
        vec2 sp=vW.xy*1.4+vec2(uTime*0.5,-uTime*0.35);
        float n1=fbm(sp),n2=fbm(sp+vec2(0.25,0.0)),n3=fbm(sp+vec2(0.0,0.25));
        vec3 nrm=normalize(vN+vec3((n2-n1)*1.4*detail,(n3-n1)*1.4*detail,0.0));
        vec3 L=normalize(uSunDir); vec3 V=vec3(0.0,0.35,1.0); vec3 Hh=normalize(L+V);
        float diff=clamp(dot(nrm,L)*0.5+0.5,0.0,1.0);
        float spec=pow(max(dot(nrm,Hh),0.0),uSpecPow)*detail;
        vec3 col=mix(uDeep,uShallow,smoothstep(-0.4,0.55,vW.z));
        col*=(0.45+0.55*diff)*uAmbient + 0.06;
        col+=uSpec*spec;
        col=mix(col,uHaze,vFog);
        float moonVisible=uMoonUp*uNight;
        float moonCenter=(uMoonX-0.5)*34.0;
        float far=smoothstep(-8.0,34.0,vW.y);
        float horizonFade=1.0-smoothstep(38.0,45.0,vW.y);
        float pathWidth=1.1+far*6.0;
        float path=exp(-pow((vW.x-moonCenter)/pathWidth,2.0))*far*horizonFade;
        float broken=smoothstep(0.50,1.0,pow(fbm(vW.xy*2.4+vec2(uTime*0.16,-uTime*0.22)),2.4));
        broken+=smoothstep(0.68,1.0,fbm(vW.xy*7.0-vec2(uTime*0.40,uTime*0.20)))*0.45;
        col+=vec3(0.48,0.58,0.88)*path*(0.10+broken*0.35)*moonVisible;
        float starSpecks=smoothstep(0.72,1.0,fbm(vW.xy*4.6+vec2(uTime*0.05,uTime*0.08)))*
          smoothstep(0.80,1.0,fbm(vW.xy*12.0-vec2(uTime*0.18,0.0)));
        float starMask=smoothstep(4.0,36.0,vW.y)*(1.0-smoothstep(40.0,45.0,vW.y))*detail;
        col+=vec3(0.44,0.56,0.85)*starSpecks*starMask*uStars*uNight*0.25;
        gl_FragColor=vec4(col,1.0);
      }`});
  const geo=new THREE.PlaneGeometry(90,90,120,120);
  const sea=new THREE.Mesh(geo,seaMat); sea.rotation.x=-Math.PI/2; sea.position.y=-1.4; scene.add(sea);
  const cam=new THREE.PerspectiveCamera(52, size.w/size.h, 0.1, 1000); cam.position.set(0,2.4,8); cam.lookAt(0,-0.4,-12);

  const KF=[
    {h:0,  top:[0.02,0.03,0.10], bot:[0.04,0.06,0.15], deep:[0.01,0.04,0.10], shallow:[0.05,0.14,0.27], haze:[0.07,0.09,0.18], sun:[0.78,0.84,1.0], specPow:140, ambient:0.38, stars:1.0},
    {h:5,  top:[0.10,0.10,0.26], bot:[0.36,0.22,0.30], deep:[0.03,0.06,0.15], shallow:[0.12,0.20,0.32], haze:[0.22,0.18,0.28], sun:[0.95,0.62,0.52], specPow:115, ambient:0.50, stars:0.55},
    {h:7,  top:[0.35,0.45,0.70], bot:[1.00,0.72,0.50], deep:[0.05,0.10,0.22], shallow:[0.50,0.40,0.42], haze:[0.78,0.55,0.45], sun:[1.0,0.80,0.50], specPow:75, ambient:0.72, stars:0.0},
    {h:12, top:[0.40,0.62,0.85], bot:[0.82,0.91,0.97], deep:[0.02,0.16,0.33], shallow:[0.10,0.46,0.62], haze:[0.66,0.80,0.92], sun:[1.0,0.98,0.90], specPow:95, ambient:1.0, stars:0.0},
    {h:17, top:[0.30,0.40,0.66], bot:[1.00,0.66,0.42], deep:[0.05,0.10,0.22], shallow:[0.50,0.38,0.40], haze:[0.80,0.52,0.40], sun:[1.0,0.72,0.45], specPow:75, ambient:0.72, stars:0.0},
    {h:19, top:[0.16,0.12,0.34], bot:[0.85,0.42,0.42], deep:[0.04,0.07,0.17], shallow:[0.20,0.22,0.36], haze:[0.42,0.26,0.36], sun:[1.0,0.55,0.45], specPow:100, ambient:0.54, stars:0.30},
    {h:21, top:[0.05,0.05,0.16], bot:[0.12,0.10,0.24], deep:[0.01,0.04,0.10], shallow:[0.07,0.16,0.29], haze:[0.12,0.13,0.24], sun:[0.78,0.84,1.0], specPow:130, ambient:0.42, stars:0.85},
    {h:24, top:[0.02,0.03,0.10], bot:[0.04,0.06,0.15], deep:[0.01,0.04,0.10], shallow:[0.05,0.14,0.27], haze:[0.07,0.09,0.18], sun:[0.78,0.84,1.0], specPow:140, ambient:0.38, stars:1.0}
  ];
  const lerp=(a,b,t)=>a+(b-a)*t;
  const lerp3=(a,b,t)=>[lerp(a[0],b[0],t),lerp(a[1],b[1],t),lerp(a[2],b[2],t)];
  function palette(hr){ let i=0; for(;i<KF.length-1;i++){ if(hr>=KF[i].h && hr<KF[i+1].h) break; }
    const A=KF[i], B=KF[Math.min(i+1,KF.length-1)]; const t=(hr-A.h)/((B.h-A.h)||1);
    return { top:lerp3(A.top,B.top,t), bot:lerp3(A.bot,B.bot,t), deep:lerp3(A.deep,B.deep,t), shallow:lerp3(A.shallow,B.shallow,t),
      haze:lerp3(A.haze,B.haze,t), sun:lerp3(A.sun,B.sun,t), specPow:lerp(A.specPow,B.specPow,t), ambient:lerp(A.ambient,B.ambient,t), stars:lerp(A.stars,B.stars,t) }; }
  const ss=(a,b,x)=>{ x=Math.max(0,Math.min(1,(x-a)/(b-a))); return x*x*(3-2*x); };

  function apply(hr) {
    const ang=hr/24*Math.PI*2;
    const sunAlt=-Math.cos(ang), sunX=0.5-0.4*Math.sin(ang), sunY=0.60+sunAlt*0.34;
    const moonAlt=Math.cos(ang), moonX=0.5+0.4*Math.sin(ang), moonY=0.60+moonAlt*0.34;
    const p=palette(hr);
    skyUni.uSkyTop.value.setRGB(p.top[0],p.top[1],p.top[2]);
    skyUni.uSkyBot.value.setRGB(p.bot[0],p.bot[1],p.bot[2]);
    skyUni.uSunCol.value.setRGB(p.sun[0],p.sun[1],p.sun[2]);
    skyUni.uSunPos.value.set(sunX,sunY); skyUni.uMoonPos.value.set(moonX,moonY);
    const sunUp=ss(-0.08,0.04,sunAlt);
    const moonUp=ss(-0.02,0.10,moonAlt)*ss(0.05,0.45,p.stars);
    skyUni.uSunUp.value=sunUp; skyUni.uStars.value=p.stars; skyUni.uMoonUp.value=moonUp;
    seaUni.uDeep.value.setRGB(p.deep[0],p.deep[1],p.deep[2]);
    seaUni.uShallow.value.setRGB(p.shallow[0],p.shallow[1],p.shallow[2]);
    seaUni.uHaze.value.setRGB(p.haze[0],p.haze[1],p.haze[2]);
    seaUni.uSpecPow.value=p.specPow; seaUni.uAmbient.value=p.ambient;
    seaUni.uNight.value=p.stars; seaUni.uMoonUp.value=moonUp; seaUni.uStars.value=p.stars; seaUni.uMoonX.value=moonX;
    const day=sunAlt>0;
    seaUni.uSunDir.value.set(0.0, Math.max(day?sunAlt:moonAlt,0.06), 0.55);
    if(day) seaUni.uSpec.value.setRGB(p.sun[0],p.sun[1],p.sun[2]);
    else seaUni.uSpec.value.setRGB(0.55,0.62,0.85);
  }

  return { camera:cam,
    update(t){ const d=new Date(); const hr=d.getHours()+d.getMinutes()/60+d.getSeconds()/3600;
      apply(hr); seaUni.uTime.value=t; skyUni.uTime.value=t; bd.render(renderer); },
    resize(w,h){ cam.aspect=w/h; cam.updateProjectionMatrix(); skyUni.uAspect.value=w/h; },
    dispose(){ geo.dispose(); seaMat.dispose(); bd.dispose(renderer); } };
}";

            // The same create call shape as the other themes, with s supplied by the host page.
            return BuildThreeCanvasThemeHtml(
                cornerRadius,
                "Ocean Day Cycle",
                "linear-gradient(180deg, #305075 0%, #7e9dc4 45%, #15304f 100%)",
                dayCycleThemeScript,
                "ocean_daycycle(THREE, scene, renderer, s)");
        }

        /// <summary>
        /// Produces exactly the day cycle page. The dispatcher sends the "OceanDynamic" key
        /// straight to BuildOceanDayCycleHtml, so this method is only reached by direct callers.
        /// </summary>
        public static string BuildOceanDynamicHtml(double cornerRadius = 0)
        {
            return BuildOceanDayCycleHtml(cornerRadius);
        }

        /// <summary>
        /// Also identical to the day cycle page, for direct callers of this name.
        /// </summary>
        public static string BuildOceanSunsetHtml(double cornerRadius = 0)
        {
            return BuildOceanDayCycleHtml(cornerRadius);
        }

        /// <summary>
        /// Builds 90 falling petals over a pink backdrop. One random depth d per petal drives its
        /// scale of 0.45 to 1.5, opacity 0.55 to 1.0, z of 0 to -8, fall speed and sway. For
        /// example d=0.5 gives scale 0.975, opacity 0.775, z -4 and a fall of 0.975 units per
        /// second. The first reset spreads petals through the view, and later resets place them
        /// above it at y 13 to 18 once they drop below -13.
        /// </summary>
        public static string BuildBlossomSakuraHtml(double cornerRadius = 0)
        {
            // The backdrop is rendered last in update, but because it clears with autoClear on and
            // then switches it off, the host's render of the petals still lands on top.
            var backdropHelper = BuildBackdropShaderHelper();
            // Supplies makePetal; it is called with glow false, so the softer shadow and lighter
            // gradient are used.
            var petalHelper = BuildSakuraPetalTextureHelper();

            var blossomThemeScript = backdropHelper + petalHelper + @"
function blossom_sakura(THREE, scene, renderer, size) {
  const cam=new THREE.PerspectiveCamera(60, size.w/size.h, 0.1, 1000); cam.position.set(0,0,12);
  const bd=makeBackdrop(THREE, `varying vec2 vUv;void main(){vec3 c=mix(vec3(1.0,0.90,0.93),vec3(0.99,0.77,0.84),vUv.y);
    c=mix(c,vec3(1.0,0.96,0.97),pow(max(0.0,1.0-distance(vUv,vec2(0.42,0.8))*1.2),2.0)*0.5);gl_FragColor=vec4(c,1.0);}`);
  const tex=makePetal(THREE,false); const N=90, P=[];
  for(let i=0;i<N;i++){ const m=new THREE.Mesh(new THREE.PlaneGeometry(0.72,0.92),
      new THREE.MeshBasicMaterial({map:tex,transparent:true,depthWrite:false}));
    scene.add(m);
    const o={mesh:m, reset(first){ const d=Math.random(); const s=0.45+d*1.05; m.scale.set(s,s,s); m.material.opacity=0.55+d*0.45;
      m.position.set((Math.random()-0.5)*30, first?(Math.random()*26-12):13+Math.random()*5, -d*8);
      m.rotation.set(Math.random()*6.28,Math.random()*6.28,Math.random()*6.28);
      o.vy=-(0.5+d*0.95); o.sw=0.4+Math.random()*0.7; o.ph=Math.random()*6.28; o.amp=0.4+d*0.7;
      o.fx=0.4+Math.random()*0.6; o.fz=0.3+Math.random()*0.5; }};
    o.reset(true); P.push(o); }
  return { camera:cam,
    update(t,dt){ for(const o of P){ const m=o.mesh;
        m.position.y+=o.vy*dt; m.position.x+=Math.sin(t*o.sw+o.ph)*o.amp*dt;
        m.rotation.x+=Math.sin(t*o.fx+o.ph)*dt*0.6; m.rotation.z+=o.fz*dt*0.5;
        if(m.position.y<-13) o.reset(false); }
      bd.render(renderer); },
    resize(w,h){cam.aspect=w/h;cam.updateProjectionMatrix();},
    dispose(){tex.dispose();P.forEach(o=>{o.mesh.geometry.dispose();o.mesh.material.dispose();});bd.dispose(renderer);} };
}";

            // Opaque canvas with a light pink fallback gradient.
            return BuildThreeCanvasThemeHtml(
                cornerRadius,
                "Blossom Sakura Fall",
                "linear-gradient(180deg, #fff0f3 0%, #ffc4d6 100%)",
                blossomThemeScript,
                "blossom_sakura(THREE, scene, renderer, s)");
        }

        /// <summary>
        /// Uses the palette shader page with a domain-warped fbm whose output is stretched by 1.1
        /// before lookup, so values above about 0.91 clamp to the last colour. For example n=0.6
        /// gives 0.66, so mixing runs between the third and fourth colours. A radial vignette
        /// blends toward the background colour at the edges.
        /// </summary>
        public static string BuildChampagneAuroraHtml(double cornerRadius = 0)
        {
            // The background colour here is a JavaScript hex literal, because the shared builder
            // places it unquoted inside THREE.Color(...).
            return BuildPaletteShaderThemeHtml(
                cornerRadius,
                "Champagne Aurora",
                "linear-gradient(135deg, #f5e6b3 0%, #e7cd78 52%, #a67c52 100%)",
                "0xF5E6B3",
                new[] { "0xF5E6B3", "0xE7CD78", "0xE6C158", "0xD4AF37", "0xA67C52" },
                @"
    void main(){
      vec2 uv=vUv, p=uv; p.x*=uRes.x/uRes.y;
      float t=uTime*0.05;
      vec2 q=vec2(fbm(p*1.6+t), fbm(p*1.6+vec2(5.2,1.3)-t));
      float n=fbm(p*2.2+q*1.9+t*0.5);
      vec3 col=palette(n*1.1);
      float vig=smoothstep(1.25,0.2,length(uv-0.5));
      col=mix(uBG,col,0.5+0.5*vig);
      gl_FragColor=vec4(col,1.0);
    }");
        }

        /// <summary>
        /// Produces veins from a sine of the diagonal coordinate plus a twice-warped fbm term.
        /// Raising the result to the power 1.5 before palette lookup pushes more of the surface
        /// toward the darker first colours.
        /// </summary>
        public static string BuildGraphiteMarbleHtml(double cornerRadius = 0)
        {
            return BuildPaletteShaderThemeHtml(
                cornerRadius,
                "Graphite Marble",
                "linear-gradient(135deg, #1e1e1e 0%, #2d2d30 55%, #6e6e78 100%)",
                "0x1E1E1E",
                new[] { "0x1E1E1E", "0x252526", "0x2D2D30", "0x45454B", "0x6E6E78" },
                @"
    void main(){
      vec2 uv=vUv, p=uv; p.x*=uRes.x/uRes.y;
      float t=uTime*0.06;
      float warp=fbm(p*2.0 + fbm(p*1.5+t)*3.0 + t);
      float veins=0.5+0.5*sin((p.x+p.y)*3.1416 + warp*5.0);
      gl_FragColor=vec4(palette(pow(veins,1.5)),1.0);
    }");
        }

        /// <summary>
        /// Each aurora variant passes five hex colours, a CSS background and a seed. The seed
        /// offsets the noise field by (seed·13.137, seed·7.471), so different variants show
        /// different regions of the same pattern. For example 362 shifts the field by about
        /// (4755.6, 2704.5).
        /// </summary>
        public static string BuildBlueAuroraHtml(double cornerRadius = 0)
        {
            return BuildAuroraThemeHtml(
                cornerRadius,
                "Blue Aurora",
                "#060e1f",
                new[] { "0x1D4ED8", "0x2563EB", "0x3B82F6", "0x60A5FA", "0x93C5FD" },
                362);
        }

        public static string BuildPurpleAuroraHtml(double cornerRadius = 0)
        {
            return BuildAuroraThemeHtml(
                cornerRadius,
                "Purple Aurora",
                "#15061f",
                new[] { "0x7E22CE", "0x9333EA", "0xA855F7", "0xC084FC", "0xE9D5FF" },
                807);
        }

        /// <summary>
        /// The only variant that passes a warp: 1.6 strengthens the q offset in the main fbm sample
        /// compared with the default 1.0.
        /// </summary>
        public static string BuildCrimsonAuroraHtml(double cornerRadius = 0)
        {
            return BuildAuroraThemeHtml(
                cornerRadius,
                "Crimson Aurora",
                "#140609",
                new[] { "0x7F1D1D", "0xB91C1C", "0xDC2626", "0xEF4444", "0xFCA5A5" },
                686,
                1.6);
        }

        public static string BuildLavenderAuroraHtml(double cornerRadius = 0)
        {
            return BuildAuroraThemeHtml(
                cornerRadius,
                "Lavender Aurora",
                "#1b1430",
                new[] { "0x8B5CF6", "0xA78BFA", "0xC4B5FD", "0xE9D8FD", "0xF5ECFF" },
                403);
        }

        public static string BuildVioletAuroraHtml(double cornerRadius = 0)
        {
            return BuildAuroraThemeHtml(
                cornerRadius,
                "Violet Aurora",
                "#0c0618",
                new[] { "0x4C1D95", "0x6D28D9", "0x8B5CF6", "0xA78BFA", "0xC4B5FD" },
                314);
        }

        /// <summary>
        /// Fills the aurora shader template and passes it to the shared three.js host page with an
        /// opaque canvas. colors must have at least five entries, because indexes 0 to 4 are read
        /// unconditionally. fallbackBackground appears both as the CSS fallback and quoted inside
        /// THREE.Color('...'), so it must be a colour string that both CSS and three.js accept.
        /// Warp is formatted with up to three decimals and no trailing zeros, for example 1.0 gives
        /// "1" and 1.6 gives "1.6".
        /// </summary>
        private static string BuildAuroraThemeHtml(double cornerRadius, string displayName, string fallbackBackground, string[] colors, int seed, double warp = 1.0)
        {
            // field() corrects for aspect ratio, rotates and scales about the centre, and then
            // adds the seed offset. With PARAMS.angle at 0 and scale at 1, only the aspect
            // correction and the offset change the coordinates. setParams can change these at run
            // time through the returned instance.
            var themeScript = @"
function aurora_background(THREE, scene, renderer, size) {
  const camera = new THREE.Camera();
  const PARAMS = { speed: 1, scale: 1, angle: 0, warp: __WARP__, seed: __SEED__ };
  const SHADER_HEADER = `
precision highp float;
varying vec2 vUv;
uniform float uTime;
uniform vec2  uRes;
uniform vec3  uBG, uC0, uC1, uC2, uC3, uC4;
uniform float uSpeed, uScale, uAngle, uWarp, uSeed;

float hash(vec2 p){ p=fract(p*vec2(123.34,456.21)); p+=dot(p,p+45.32); return fract(p.x*p.y); }
float noise(vec2 p){
  vec2 i=floor(p), f=fract(p); vec2 u=f*f*(3.0-2.0*f);
  return mix(mix(hash(i),hash(i+vec2(1.0,0.0)),u.x),
             mix(hash(i+vec2(0.0,1.0)),hash(i+vec2(1.0,1.0)),u.x), u.y);
}
float fbm(vec2 p){
  float v=0.0, a=0.5; mat2 m=mat2(1.6,1.2,-1.2,1.6);
  for(int i=0;i<6;i++){ v+=a*noise(p); p=m*p; a*=0.5; } return v;
}
vec2 rot(vec2 p, float a){ float c=cos(a), s=sin(a); return mat2(c,-s,s,c)*p; }

vec2 field(vec2 uv){
  float ar=uRes.x/uRes.y;
  vec2 c=vec2(0.5*ar,0.5);
  vec2 p=uv; p.x*=ar;
  p=rot(p-c, uAngle)+c;
  p=(p-c)*uScale + c;
  p+=vec2(uSeed*13.137, uSeed*7.471);
  return p;
}

vec3 palette(float t){
  t=clamp(t,0.0,1.0)*4.0;
  if(t<1.0) return mix(uC0,uC1,t);
  if(t<2.0) return mix(uC1,uC2,t-1.0);
  if(t<3.0) return mix(uC2,uC3,t-2.0);
  return mix(uC3,uC4,t-3.0);
}
`;
  const FRAG = `
    void main(){
      vec2 uv=vUv, p=field(uv);
      float t=uTime*uSpeed*0.05;
      vec2 q=vec2(fbm(p*1.6+t), fbm(p*1.6+vec2(5.2,1.3)-t));
      float n=fbm(p*2.2 + q*1.9*uWarp + t*0.5);
      vec3 col=palette(n*1.1);
      float vig=smoothstep(1.25,0.2,length(uv-0.5));
      col=mix(uBG,col,0.5+0.5*vig);
      gl_FragColor=vec4(col,1.0);
    }`;
  const uniforms = {
    uTime:{ value:0 },
    uRes:{ value:new THREE.Vector2(size.w, size.h) },
    uBG:{ value:new THREE.Color('__BG__') },
    uC0:{ value:new THREE.Color(__C0__) },
    uC1:{ value:new THREE.Color(__C1__) },
    uC2:{ value:new THREE.Color(__C2__) },
    uC3:{ value:new THREE.Color(__C3__) },
    uC4:{ value:new THREE.Color(__C4__) },
    uSpeed:{ value:PARAMS.speed },
    uScale:{ value:PARAMS.scale },
    uAngle:{ value:PARAMS.angle*Math.PI/180 },
    uWarp:{ value:PARAMS.warp },
    uSeed:{ value:PARAMS.seed },
  };
  const mat = new THREE.ShaderMaterial({
    uniforms,
    vertexShader:`varying vec2 vUv; void main(){ vUv=uv; gl_Position=vec4(position.xy,0.0,1.0); }`,
    fragmentShader: SHADER_HEADER + FRAG
  });
  const quad = new THREE.Mesh(new THREE.PlaneGeometry(2,2), mat);
  scene.add(quad);
  return {
    camera: camera,
    update(t){ uniforms.uTime.value = t; },
    resize(w,h){ uniforms.uRes.value.set(w,h); },
    setParams(p){
      uniforms.uSpeed.value = p.speed;
      uniforms.uScale.value = p.scale;
      uniforms.uAngle.value = p.angle*Math.PI/180;
      uniforms.uWarp.value = p.warp;
      uniforms.uSeed.value = p.seed;
    },
    dispose(){ quad.geometry.dispose(); mat.dispose(); }
  };
}"
                .Replace("__BG__", fallbackBackground)
                .Replace("__C0__", colors[0])
                .Replace("__C1__", colors[1])
                .Replace("__C2__", colors[2])
                .Replace("__C3__", colors[3])
                .Replace("__C4__", colors[4])
                .Replace("__SEED__", seed.ToString(CultureInfo.InvariantCulture))
                .Replace("__WARP__", warp.ToString("0.###", CultureInfo.InvariantCulture));

            // The aurora shader writes opaque colour everywhere, so the canvas is created without
            // alpha.
            return BuildThreeCanvasThemeHtml(
                cornerRadius,
                displayName,
                fallbackBackground,
                themeScript,
                "aurora_background(THREE, scene, renderer, s)",
                transparentCanvas: false);
        }

        /// <summary>
        /// Returns JavaScript that declares NOISE, a GLSL source string with a hash, value noise
        /// and five-octave fbm, together with fsQuad. fsQuad draws one fragment shader over the
        /// whole view with an orthographic camera and merges any extra uniforms over uTime and
        /// uAspect. It returns the instance shape the host loop expects: camera, update, resize and
        /// dispose.
        /// </summary>
        private static string BuildNoiseShaderPrelude()
        {
            // Written with escaped newlines inside one JavaScript string, so it can be
            // concatenated at the front of any fragment shader that calls fbm.
            return @"const NOISE = ""\nfloat hash(vec2 p){return fract(sin(dot(p,vec2(127.1,311.7)))*43758.5453123);}\nfloat vnoise(vec2 p){vec2 i=floor(p),f=fract(p);\n  float a=hash(i),b=hash(i+vec2(1,0)),c=hash(i+vec2(0,1)),d=hash(i+vec2(1,1));\n  vec2 u=f*f*(3.0-2.0*f);\n  return mix(a,b,u.x)+(c-a)*u.y*(1.0-u.x)+(d-b)*u.x*u.y;}\nfloat fbm(vec2 p){float v=0.0,a=0.5;for(int i=0;i<5;i++){v+=a*vnoise(p);p=p*2.02+vec2(1.7,9.2);a*=0.5;}return v;}"";

function fsQuad(THREE, scene, size, frag, extra) {
  const cam = new THREE.OrthographicCamera(-1,1,1,-1,0,1);
  const uniforms = Object.assign({uTime:{value:0}, uAspect:{value:size.w/size.h}}, extra||{});
  const mat = new THREE.ShaderMaterial({
    uniforms,
    vertexShader:`varying vec2 vUv;void main(){vUv=uv;gl_Position=vec4(position.xy,0.0,1.0);}`,
    fragmentShader: frag
  });
  const quad = new THREE.Mesh(new THREE.PlaneGeometry(2,2), mat);
  scene.add(quad);
  return {
    camera: cam,
    uniforms,
    update(t){ uniforms.uTime.value = t; },
    resize(w,h){ uniforms.uAspect.value = w/h; },
    dispose(){ quad.geometry.dispose(); mat.dispose(); }
  };
}
";
        }

        /// <summary>
        /// Returns makeBackdrop, which keeps its own scene, quad and orthographic camera. render
        /// turns autoClear on, draws the backdrop, then turns it off, so the next render of the
        /// main scene draws over it without clearing. dispose turns autoClear back on before
        /// freeing the quad.
        /// </summary>
        private static string BuildBackdropShaderHelper()
        {
            return @"
function makeBackdrop(THREE, frag, uni) {
  const scn=new THREE.Scene();
  const m=new THREE.Mesh(new THREE.PlaneGeometry(2,2), new THREE.ShaderMaterial({depthWrite:false, uniforms:uni||{},
    vertexShader:`varying vec2 vUv;void main(){vUv=uv;gl_Position=vec4(position.xy,0.0,1.0);}`, fragmentShader:frag}));
  scn.add(m);
  return { scene:scn, cam:new THREE.OrthographicCamera(-1,1,1,-1,0,1), mesh:m,
    render(renderer){ renderer.autoClear=true; renderer.render(this.scene,this.cam); renderer.autoClear=false; },
    dispose(renderer){ renderer.autoClear=true; m.geometry.dispose(); m.material.dispose(); } };
}
";
        }

        /// <summary>
        /// Returns makePetal, which draws one petal on a 220 by 280 canvas and returns it as a
        /// texture. The petal outline uses bezier and quadratic curves and a radial gradient fill
        /// with a soft shadow, stronger when glow is true. A bottom tint and a centre vein follow,
        /// drawn with source-atop so they only cover pixels the petal already painted.
        /// </summary>
        private static string BuildSakuraPetalTextureHelper()
        {
            return @"
function makePetal(THREE, glow) {
  const W=220,H=280,c=document.createElement('canvas'); c.width=W; c.height=H; const x=c.getContext('2d');
  x.clearRect(0,0,W,H);
  x.save();
  x.shadowColor = glow ? 'rgba(255,150,200,0.9)' : 'rgba(255,170,200,0.5)';
  x.shadowBlur = glow ? 26 : 8;
  x.beginPath();
  x.moveTo(110,256);
  x.bezierCurveTo(44,234, 24,150, 60,86);
  x.quadraticCurveTo(72,58, 88,64);
  x.quadraticCurveTo(104,72, 110,100);
  x.quadraticCurveTo(116,72, 132,64);
  x.quadraticCurveTo(148,58, 160,86);
  x.bezierCurveTo(196,150, 176,234, 110,256);
  x.closePath();
  const g=x.createRadialGradient(110,150,6,110,150,150);
  if(glow){ g.addColorStop(0,'rgba(255,246,250,1)'); g.addColorStop(0.45,'rgba(255,182,214,0.97)'); g.addColorStop(0.82,'rgba(255,138,190,0.92)'); g.addColorStop(1,'rgba(255,110,175,0.6)'); }
  else { g.addColorStop(0,'rgba(255,247,251,1)'); g.addColorStop(0.45,'rgba(255,210,228,1)'); g.addColorStop(0.82,'rgba(255,176,206,1)'); g.addColorStop(1,'rgba(255,150,190,0.95)'); }
  x.fillStyle=g; x.fill();
  x.restore();
  const bg=x.createLinearGradient(0,150,0,256);
  bg.addColorStop(0,'rgba(255,150,190,0)'); bg.addColorStop(1, glow?'rgba(255,120,180,0.5)':'rgba(244,140,182,0.45)');
  x.save(); x.globalCompositeOperation='source-atop'; x.fillStyle=bg; x.fillRect(0,150,W,120); x.restore();
  x.save(); x.globalCompositeOperation='source-atop'; x.strokeStyle='rgba(225,120,165,0.30)'; x.lineWidth=2.4;
  x.beginPath(); x.moveTo(110,244); x.quadraticCurveTo(112,150, 110,100); x.stroke(); x.restore();
  const t=new THREE.CanvasTexture(c); t.anisotropy=4; return t;
}
";
        }

        /// <summary>
        /// Returns the noise and backdrop helpers plus buildSea. buildSea displaces a 90 by 90
        /// plane of 120 by 120 segments with three sine waves, and takes normals from finite
        /// differences with a step of 0.28. Fog is set from view depth between 20 and 54. The
        /// option colours are baked into the fragment source as literals. specPow goes through
        /// toFixed(1) so that 90 becomes 90.0, the float that GLSL pow requires. The camera starts
        /// at aspect 1 until resize is called.
        /// </summary>
        private static string BuildOceanSeaShaderPrelude()
        {
            return BuildNoiseShaderPrelude() + BuildBackdropShaderHelper() + @"
function buildSea(THREE, scene, renderer, opts) {
  const bd=makeBackdrop(THREE, opts.sky);
  const uni={uTime:{value:0}};
  const D=opts.deep, S=opts.shallow, SP=opts.spec, HZ=opts.haze, L=opts.sunDir;
  const frag = NOISE + `
    precision highp float; uniform float uTime;
    varying vec3 vW; varying vec3 vN; varying float vFog;
    void main(){
      vec2 sp=vW.xy*1.4 + vec2(uTime*0.5,-uTime*0.35);
      float n1=fbm(sp), n2=fbm(sp+vec2(0.25,0.0)), n3=fbm(sp+vec2(0.0,0.25));
      vec3 nrm=normalize(vN + vec3((n2-n1)*1.4,(n3-n1)*1.4,0.0));
      vec3 L=normalize(vec3(${L[0]},${L[1]},${L[2]}));
      vec3 V=vec3(0.0,0.35,1.0); vec3 Hh=normalize(L+V);
      float diff=clamp(dot(nrm,L)*0.5+0.5,0.0,1.0);
      float spec=pow(max(dot(nrm,Hh),0.0), ${opts.specPow.toFixed(1)});
      vec3 col=mix(vec3(${D[0]},${D[1]},${D[2]}), vec3(${S[0]},${S[1]},${S[2]}), smoothstep(-0.4,0.55,vW.z));
      col*=0.68+0.42*diff;
      col+=vec3(${SP[0]},${SP[1]},${SP[2]})*spec;
      col=mix(col, vec3(${HZ[0]},${HZ[1]},${HZ[2]}), vFog);
      gl_FragColor=vec4(col,1.0);
    }`;
  const mat=new THREE.ShaderMaterial({uniforms:uni, side:THREE.DoubleSide,
    vertexShader:`uniform float uTime; varying vec3 vW; varying vec3 vN; varying float vFog;
      float h(vec2 p){ return sin(p.x*0.42+uTime*0.85)*0.42 + sin(p.y*0.58+uTime*0.66)*0.30 + sin((p.x*0.5+p.y*0.4)+uTime*0.5)*0.16; }
      void main(){ vec3 p=position; float H=h(p.xy); p.z=H; vW=p;
        float e=0.28; float hx=h(p.xy+vec2(e,0.0)), hy=h(p.xy+vec2(0.0,e));
        vN=normalize(vec3(-(hx-H)/e,-(hy-H)/e,1.0));
        vec4 mv=modelViewMatrix*vec4(p,1.0); vFog=smoothstep(20.0,54.0,-mv.z);
        gl_Position=projectionMatrix*mv; }`,
    fragmentShader:frag });
  const geo=new THREE.PlaneGeometry(90,90,120,120);
  const sea=new THREE.Mesh(geo,mat); sea.rotation.x=-Math.PI/2; sea.position.y=-1.4; scene.add(sea);
  const cam=new THREE.PerspectiveCamera(52, 1, 0.1, 1000); cam.position.set(0,2.4,8); cam.lookAt(0,-0.4,-12);
  return { camera:cam,
    update(t){ uni.uTime.value=t; bd.render(renderer); },
    resize(w,h){ cam.aspect=w/h; cam.updateProjectionMatrix(); },
    dispose(){ geo.dispose(); mat.dispose(); bd.dispose(renderer); } };
}
";
        }

        /// <summary>
        /// Fills the shared palette shader template and passes it to the host page with an opaque
        /// canvas. backgroundColor is placed unquoted inside THREE.Color(...), so it must be a
        /// JavaScript expression such as "0x1E1E1E". fragmentBody goes inside a backtick template
        /// literal, so it must contain no backticks or "${". colors must have at least five
        /// entries.
        /// </summary>
        private static string BuildPaletteShaderThemeHtml(double cornerRadius, string displayName, string fallbackBackground, string backgroundColor, string[] colors, string fragmentBody)
        {
            // SHADER_HEADER holds the uniforms, the noise and fbm functions and the five-stop
            // palette lookup, and fragmentBody supplies only main(). palette clamps t to 0 to 1
            // and scales it by 4, so each quarter of the range mixes between two neighbouring
            // colours.
            var themeScript = @"
const SHADER_HEADER = `
precision highp float;
varying vec2 vUv;
uniform float uTime;
uniform vec2  uRes;
uniform vec3  uBG, uC0, uC1, uC2, uC3, uC4;

float hash(vec2 p){ p=fract(p*vec2(123.34,456.21)); p+=dot(p,p+45.32); return fract(p.x*p.y); }
float noise(vec2 p){
  vec2 i=floor(p), f=fract(p); vec2 u=f*f*(3.0-2.0*f);
  return mix(mix(hash(i),hash(i+vec2(1.0,0.0)),u.x),
             mix(hash(i+vec2(0.0,1.0)),hash(i+vec2(1.0,1.0)),u.x), u.y);
}
float fbm(vec2 p){
  float v=0.0, a=0.5; mat2 m=mat2(1.6,1.2,-1.2,1.6);
  for(int i=0;i<6;i++){ v+=a*noise(p); p=m*p; a*=0.5; } return v;
}
vec2 rot(vec2 p, float a){ float c=cos(a), s=sin(a); return mat2(c,-s,s,c)*p; }
vec3 palette(float t){
  t=clamp(t,0.0,1.0)*4.0;
  if(t<1.0) return mix(uC0,uC1,t);
  if(t<2.0) return mix(uC1,uC2,t-1.0);
  if(t<3.0) return mix(uC2,uC3,t-2.0);
  return mix(uC3,uC4,t-3.0);
}
`;

function palette_shader_background(THREE, scene, renderer, size) {
  const camera = new THREE.Camera();
  const uniforms = {
    uTime:{ value:0 },
    uRes :{ value:new THREE.Vector2(size.w, size.h) },
    uBG  :{ value:new THREE.Color(__BG__) },
    uC0:{ value:new THREE.Color(__C0__) },
    uC1:{ value:new THREE.Color(__C1__) },
    uC2:{ value:new THREE.Color(__C2__) },
    uC3:{ value:new THREE.Color(__C3__) },
    uC4:{ value:new THREE.Color(__C4__) },
  };
  const mat = new THREE.ShaderMaterial({
    uniforms,
    vertexShader:`varying vec2 vUv; void main(){ vUv=uv; gl_Position=vec4(position.xy,0.0,1.0); }`,
    fragmentShader: SHADER_HEADER + `__FRAGMENT__`,
  });
  const quad = new THREE.Mesh(new THREE.PlaneGeometry(2,2), mat);
  scene.add(quad);
  return {
    camera: camera,
    update(t){ uniforms.uTime.value = t; },
    resize(w,h){ uniforms.uRes.value.set(w,h); },
    dispose(){ quad.geometry.dispose(); mat.dispose(); }
  };
}"
                .Replace("__BG__", backgroundColor)
                .Replace("__C0__", colors[0])
                .Replace("__C1__", colors[1])
                .Replace("__C2__", colors[2])
                .Replace("__C3__", colors[3])
                .Replace("__C4__", colors[4])
                .Replace("__FRAGMENT__", fragmentBody);

            // The create call refers to the function defined in the template above, which the host
            // page inserts before init runs.
            return BuildThreeCanvasThemeHtml(
                cornerRadius,
                displayName,
                fallbackBackground,
                themeScript,
                "palette_shader_background(THREE, scene, renderer, s)",
                transparentCanvas: false);
        }

        /// <summary>
        /// Shared host page for script-defined themes. themeScript is inserted inside the page's
        /// closure, and createCall is evaluated once the renderer, the scene and the size object s
        /// exist. It must return an object with camera, and optionally update(t, dt) and resize(w,
        /// h). Each visible frame, dt is capped at 0.05 s; for example after a two-second pause dt
        /// is 0.05, so motion does not jump. While hidden, neither update nor render runs.
        /// </summary>
        private static string BuildThreeCanvasThemeHtml(double cornerRadius, string displayName, string fallbackBackground, string themeScript, string createCall, bool transparentCanvas = false)
        {
            var radius = Math.Max(0, cornerRadius).ToString("0.###", CultureInfo.InvariantCulture);
            // Same candidate list and order as the other three.js builders.
            var threeScript = FindFirstExistingScriptName(
                "vendor/three-r128.min.js",
                "vendor/three.min.js",
                "vendor/three.js",
                "three.r128.min.js",
                "three.min.js",
                "three.js");
            // Every call in this class leaves transparentCanvas false, so the host element gets
            // the fallback gradient and the canvas is opaque.
            var background = transparentCanvas ? "transparent" : fallbackBackground;
            var fallbackBody = transparentCanvas ? "transparent" : fallbackBackground;
            // Written as a JavaScript literal for the renderer options, not through bool.ToString.
            var canvasAlpha = transparentCanvas ? "true" : "false";
            // An empty tag leaves THREE undefined, which makes init call showFallback.
            var threeTag = string.IsNullOrWhiteSpace(threeScript)
                ? string.Empty
                : $@"<script src=""https://{ThemeHostName}/{threeScript}""></script>";

            // Non-interpolated template: the JavaScript braces are literal and all values arrive
            // through the __NAME__ markers. In the loop, getDelta runs before elapsedTime is read,
            // because getDelta is what advances elapsedTime.
            const string template = @"<!doctype html>
<html>
<head>
<meta charset=""utf-8"">
<style>
html, body {
  width: 100%;
  height: 100%;
  margin: 0;
  overflow: hidden;
  background: transparent;
}

body {
  pointer-events: none;
}

#theme-host {
  position: fixed;
  inset: 0;
  overflow: hidden;
  border-radius: __RADIUS__px;
  opacity: 0;
  background: __FALLBACK_BACKGROUND__;
  transition: opacity 180ms ease-out;
  pointer-events: none;
}

#bg {
  position: absolute;
  inset: 0;
  width: 100%;
  height: 100%;
  display: block;
  border-radius: inherit;
}
</style>
</head>
<body>
<div id=""theme-host"">
  <canvas id=""bg""></canvas>
</div>
__THREE_TAG__
<script>
(function () {
  var target = document.getElementById('theme-host');
  var canvas = document.getElementById('bg');
  var renderer;
  var scene;
  var inst;
  var clock;
  var hidden = true;
  var resizeObserver;

  window.__selmeliaSetThemeHidden = function (nextHidden) {
    hidden = !!nextHidden;
    if (target) {
      target.style.opacity = hidden ? '0' : '1';
    }
  };

  function showFallback() {
    if (target) {
      target.style.background = '__FALLBACK_BACKGROUND_JS__';
    }
    window.__selmeliaSetThemeHidden(false);
  }

  function size() {
    return {
      w: Math.max(1, target && target.clientWidth || window.innerWidth || 1),
      h: Math.max(1, target && target.clientHeight || window.innerHeight || 1)
    };
  }

  __THEME_SCRIPT__

  function resize() {
    if (!renderer) {
      return;
    }

    var s = size();
    renderer.setSize(s.w, s.h, false);
    if (inst && inst.resize) {
      inst.resize(s.w, s.h, s);
    }
  }

  function init() {
    if (!window.THREE || !canvas || !target) {
      showFallback();
      return;
    }

    renderer = new THREE.WebGLRenderer({ canvas: canvas, antialias: true, alpha: __CANVAS_ALPHA__, premultipliedAlpha: false });
    renderer.setPixelRatio(Math.min(window.devicePixelRatio || 1, 2));

    scene = new THREE.Scene();
    var s = size();
    renderer.setSize(s.w, s.h, false);
    inst = __CREATE_CALL__;
    clock = new THREE.Clock();

    if (window.ResizeObserver) {
      resizeObserver = new ResizeObserver(resize);
      resizeObserver.observe(target);
    }

    window.addEventListener('resize', resize, false);
    resize();
    window.__selmeliaSetThemeHidden(false);
    loop();
  }

  function loop() {
    requestAnimationFrame(loop);

    if (!renderer || !inst || hidden) {
      return;
    }

    var dt = Math.min(clock.getDelta(), 0.05);
    var t = clock.elapsedTime;

    if (inst.update) {
      inst.update(t, dt);
    }

    if (inst.camera) {
      renderer.render(scene, inst.camera);
    }
  }

  if (document.readyState === 'loading') {
    document.addEventListener('DOMContentLoaded', init);
  } else {
    init();
  }
})();
</script>
</body>
</html>";

            // Replacements run in sequence over the whole string, so text inserted by an earlier
            // call, such as themeScript, is searched by the later ones. A theme script that
            // contained "__CREATE_CALL__" or "__CANVAS_ALPHA__" would be altered. The JavaScript
            // copy of the fallback is escaped for a single-quoted string, while the CSS copy is
            // inserted raw.
            return template
                .Replace("__RADIUS__", radius)
                .Replace("__FALLBACK_BACKGROUND__", background)
                .Replace("__FALLBACK_BACKGROUND_JS__", EscapeJavaScriptSingleQuotedString(fallbackBody))
                .Replace("__THREE_TAG__", threeTag)
                .Replace("__THEME_SCRIPT__", themeScript)
                .Replace("__CREATE_CALL__", createCall)
                .Replace("__CANVAS_ALPHA__", canvasAlpha);
        }

        /// <summary>
        /// Generic version of the molten gold page: one clip-space shader plane, six warp passes
        /// and a three-stop colour ramp with radial falloff. All string arguments are inserted raw.
        /// elementId goes into a CSS selector and a JavaScript string, setupFunctionName becomes a
        /// function name, the colour triples go inside GLSL vec3(...), and fallbackBackground goes
        /// into a single-quoted JavaScript string, so it must contain no single quote.
        /// </summary>
        private static string BuildLiquidMetalShaderHtml(
            double cornerRadius,
            string elementId,
            string displayName,
            string baseColorCss,
            string clearColorJs,
            string fallbackBackground,
            string setupFunctionName,
            string darkColor,
            string midColor,
            string brightColor)
        {
            // Clamped and formatted like every other builder's radius.
            var radius = Math.Max(0, cornerRadius).ToString("0.###", CultureInfo.InvariantCulture);
            // Same candidate list as the three.js builders, so all liquid metal pages load the
            // same library file.
            var threeScript = FindFirstExistingScriptName(
                "vendor/three-r128.min.js",
                "vendor/three.min.js",
                "vendor/three.js",
                "three.r128.min.js",
                "three.min.js",
                "three.js");
            // Empty when no file exists, which makes init call showFallback.
            var threeTag = string.IsNullOrWhiteSpace(threeScript)
                ? string.Empty
                : $@"<script src=""https://{ThemeHostName}/{threeScript}""></script>";

            // Interpolated, so each literal brace in the CSS, JavaScript and GLSL is doubled, and
            // the single-brace names are the method's arguments.
            return $@"<!doctype html>
<html>
<head>
<meta charset=""utf-8"">
<style>
html, body {{
  width: 100%;
  height: 100%;
  margin: 0;
  overflow: hidden;
  background: transparent;
}}

#{elementId} {{
  position: fixed;
  inset: 0;
  overflow: hidden;
  background: {baseColorCss};
  border-radius: {radius}px;
  opacity: 0;
  transition: opacity 180ms ease-out;
}}

#{elementId} canvas {{
  display: block;
  width: 100%;
  height: 100%;
  border-radius: inherit;
}}
</style>
</head>
<body>
<div id=""{elementId}""></div>
{threeTag}
<script>
(function () {{
  var target = document.getElementById('{elementId}');
  var scene;
  var camera;
  var renderer;
  var clock;
  var uniforms;
  var hidden = true;

  window.__selmeliaSetThemeHidden = function (nextHidden) {{
    hidden = !!nextHidden;
    if (target) {{
      target.style.opacity = hidden ? '0' : '1';
    }}
  }};

  function showFallback() {{
    target.style.background = '{fallbackBackground}';
    window.__selmeliaSetThemeHidden(false);
  }}

  function init() {{
    if (!window.THREE) {{
      showFallback();
      return;
    }}

    clock = new THREE.Clock();
    uniforms = {{
      u_time: {{ value: 1.0 }},
      u_resolution: {{ value: new THREE.Vector2(1, 1) }}
    }};

    scene = new THREE.Scene();
    camera = new THREE.Camera();

    renderer = new THREE.WebGLRenderer({{ antialias: true, alpha: true }});
    renderer.setPixelRatio(Math.min(window.devicePixelRatio || 1, 2));
    renderer.setClearColor({clearColorJs}, 1);
    target.appendChild(renderer.domElement);

    {setupFunctionName}();
    window.addEventListener('resize', resize, false);
    resize();
    window.__selmeliaSetThemeHidden(false);
    animate();
  }}

  function {setupFunctionName}() {{
    var geometry = new THREE.PlaneGeometry(2, 2);
    var vertexShader = `
      varying vec2 vUv;
      void main() {{
        vUv = uv;
        gl_Position = vec4(position.xy, 0.0, 1.0);
      }}
    `;

    var fragmentShader = `
      uniform float u_time;
      uniform vec2 u_resolution;
      varying vec2 vUv;

      void main() {{
        vec2 uv = gl_FragCoord.xy / u_resolution.xy;
        uv.x *= u_resolution.x / u_resolution.y;

        vec2 p = uv * 4.0;
        float time = u_time * 0.4;

        for(int i = 1; i < 7; i++) {{
          vec2 newp = p;
          float fi = float(i);
          newp.x += 0.5 / fi * sin(fi * p.y + time + 0.3) + 0.5;
          newp.y += 0.5 / fi * cos(fi * p.x + time + 0.3) - 0.5;
          p = newp;
        }}

        float t = cos(p.x + p.y + 1.0) * 0.5 + 0.5;

        vec3 darkColor = vec3({darkColor});
        vec3 midColor = vec3({midColor});
        vec3 brightColor = vec3({brightColor});

        vec3 color;
        if (t < 0.5) {{
          color = mix(darkColor, midColor, t * 2.0);
        }} else {{
          color = mix(midColor, brightColor, (t - 0.5) * 2.0);
        }}

        float dist = distance(vUv, vec2(0.5));
        color *= smoothstep(0.8, 0.2, dist * 0.8);

        gl_FragColor = vec4(color, 1.0);
      }}
    `;

    var material = new THREE.ShaderMaterial({{
      uniforms: uniforms,
      vertexShader: vertexShader,
      fragmentShader: fragmentShader,
      depthWrite: false
    }});

    var plane = new THREE.Mesh(geometry, material);
    scene.add(plane);
  }}

  function resize() {{
    var width = Math.max(1, target.clientWidth || window.innerWidth || 1);
    var height = Math.max(1, target.clientHeight || window.innerHeight || 1);
    renderer.setSize(width, height, false);
    uniforms.u_resolution.value.set(width, height);
  }}

  function animate() {{
    requestAnimationFrame(animate);
    if (!renderer || hidden) {{
      return;
    }}

    uniforms.u_time.value = clock.getElapsedTime();
    renderer.render(scene, camera);
  }}

  if (document.readyState === 'loading') {{
    document.addEventListener('DOMContentLoaded', init);
  }} else {{
    init();
  }}
}})();
</script>
</body>
</html>";
        }

        /// <summary>
        /// Makes a value safe inside a single-quoted JavaScript string. Backslashes are doubled
        /// first so that the backslashes added for quotes are not doubled again. For example a'b\c
        /// becomes a\'b\\c. Carriage returns are removed and line feeds become spaces, so the
        /// literal stays on one line. null is treated as empty.
        /// </summary>
        private static string EscapeJavaScriptSingleQuotedString(string value)
        {
            return (value ?? string.Empty)
                .Replace(@"\", @"\\")
                .Replace("'", @"\'")
                .Replace("\r", string.Empty)
                .Replace("\n", " ");
        }

        /// <summary>
        /// Returns the first relative name that exists under AnimationDirectory, unchanged, so it
        /// can be appended to the virtual host URL with its forward slashes. It returns an empty
        /// string when none exists, and callers then emit no script tag. A path or IO error on one
        /// candidate skips that candidate instead of failing the whole build.
        /// </summary>
        private static string FindFirstExistingScriptName(params string[] names)
        {
            foreach (var name in names)
            {
                try
                {
                    var scriptPath = Path.Combine(AnimationDirectory, name);
                    if (File.Exists(scriptPath))
                    {
                        return name;
                    }
                }
                catch (Exception)
                {
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Immutable description of one imported theme. Slug is the folder name under "imported"
        /// and also the path in its base URL. The two flags are read only by SupportsPointerInput
        /// and SupportsDynamicAccent.
        /// </summary>
        private sealed class ImportedThemeDefinition
        {
            /// <summary>
            /// supportsDynamicAccent defaults to false, so only entries that pass a third argument
            /// enable it.
            /// </summary>
            public ImportedThemeDefinition(string slug, bool supportsPointerInput, bool supportsDynamicAccent = false)
            {
                Slug = slug;
                SupportsPointerInput = supportsPointerInput;
                SupportsDynamicAccent = supportsDynamicAccent;
            }

            public string Slug { get; }

            public bool SupportsPointerInput { get; }

            public bool SupportsDynamicAccent { get; }
        }
    }
}
