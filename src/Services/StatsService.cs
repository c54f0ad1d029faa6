/*
 * Sends one install_complete analytics event, built as concatenated JSON and posted on a
 * background task. Nothing is sent when options are missing, the user has not opted in, no
 * measurement id is set, or an earlier send in this process failed.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Calvomex.ModManager.Models;

namespace Calvomex.ModManager.Services;

public static class StatsService
{
    /// <summary>
    /// Set by the first failed send and never cleared, so one failure stops all later sends until
    /// restart.
    /// </summary>
    private static bool _networkBlocked;

    private const string Endpoint = "https://www.google-analytics.com/mp/collect";

    public static Task SendInstallComplete(ConfigurationService configuration, int modsCount)
    {
        try
        {
            if (configuration?.Config?.Options == null) return Task.CompletedTask;
            if (!configuration.Config.Options.ShareStatistics) return Task.CompletedTask;
            if (_networkBlocked) return Task.CompletedTask;
            if (string.IsNullOrEmpty(Brand.Ga4MeasurementId)) return Task.CompletedTask;

            // The client id is created once and saved, so later events reuse it.
            var clientId = configuration.Config.Options.StatsClientId;
            if (string.IsNullOrEmpty(clientId))
            {
                clientId = Guid.NewGuid().ToString();
                configuration.Config.Options.StatsClientId = clientId;
                configuration.Save();
            }

            var os = Environment.OSVersion.Version.ToString();
            var mmVersion = Assembly.GetExecutingAssembly().GetName().Version!.ToString(3);
            // The same client id fills client_id and installer_id. The other params are the
            // version as major.minor.build, the mod count and the OS version.
            var json = "{" +
                "\"client_id\":\"" + clientId + "\"," +
                "\"events\":[{\"name\":\"install_complete\",\"params\":{" +
                    "\"modpack_version\":\"" + mmVersion + "\"," +
                    "\"components_count\":" + modsCount + "," +
                    "\"os_version\":\"" + os + "\"," +
                    "\"installer_type\":\"manager\"," +
                    "\"installer_id\":\"" + clientId + "\"" +
                "}}]}";

            // The returned task ends once the POST succeeds or fails; errors inside it are logged,
            // not rethrown.
            return Task.Run(() =>
            {
                try
                {
                    var url = Endpoint + "?measurement_id=" + Brand.Ga4MeasurementId + "&api_secret=" + Brand.Ga4ApiSecret;
                    var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                    request.Method = "POST";
                    request.ContentType = "application/json";
                    // Three-second limits on the request and on stream reads and writes keep an
                    // unreachable endpoint from holding the task long.
                    request.Timeout = 3000;
                    request.ReadWriteTimeout = 3000;
                    var data = System.Text.Encoding.UTF8.GetBytes(json);
                    request.ContentLength = data.Length;
                    using (var stream = request.GetRequestStream())
                        stream.Write(data, 0, data.Length);
                    // The response is disposed unread; getting it without an exception counts as
                    // success.
                    using (request.GetResponse()) { }
                    Logger.Info("Stats: install_complete sent (" + modsCount + " mods)");
                }
                catch (Exception ex)
                {
                    _networkBlocked = true;
                    Logger.Info("Stats: send failed, no further attempts this session (" + ex.Message + ")");
                }
            });
        }
        catch (Exception ex)
        {
            // Synchronous failures, such as saving a new client id, are logged and give a
            // completed task.
            Logger.Error("Stats: unexpected failure", ex);
            return Task.CompletedTask;
        }
    }
}
