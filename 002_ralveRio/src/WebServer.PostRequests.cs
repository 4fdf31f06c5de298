/*
 * Routes each POST request of the local server to one branch chosen by its RequestType, and that
 * branch writes the reply on the same HttpListenerContext. The bridge message and the image upload
 * are dispatched before the body is touched. Every other branch first reads the whole body into
 * one string, then parses it as a JSON object, form pairs or a bare value, as that branch expects.
 * Many branches check their input, call the cloud API with a bearer token taken from settings or
 * the social session, and then relay or reshape the cloud's reply. Static state shared with other
 * handlers is written here: the last-state JSON, the fueling cancellation source and operation counter,
 * and the app-install progress fields. Branches that write no reply of their own end at the
 * plain-text acknowledgement at the bottom.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ralveRio
{
  internal partial class WebServer
  {
    /// <summary>
    /// Exactly one branch runs per request, and it owns the status code, content type and body.
    /// Branches that answer on their own return at once. The last-state, settings, create-user and
    /// legacy-fuel paths set no body and are answered by the shared acknowledgement after the
    /// if-chain. An unknown type is also answered there, after a console message.
    /// </summary>
    private static async Task HandlePostRequest(HttpListenerContext context, RequestType type)
    {
      // The bridge handler receives only the context, so it has to read the request stream itself.
      // It is dispatched before the generic ReadToEnd below, which would otherwise consume that
      // stream first and leave the handler an empty body.
      if (type == RequestType.VpilotBridgeMessage)
      {
        await HandleVpilotBridgeMessagePostAsync(context);
        return;
      }
            else if (type == RequestType.ImageUpload)
            {
                // Image uploads also skip the string read. The body is read as raw bytes with
                // ScratchpadMaxImageBytes as the limit. The result carries both the bytes and the
                // file name the client sent.
                try
                {
                    // The upload is read fully into memory before any check runs. Everything after
                    // this step works on file.Bytes and file.FileName.
                    var file = await ReadUploadedImageFileAsync(context.Request, ScratchpadMaxImageBytes);

                    // An empty payload is refused before type detection and before any disk write.
                    // A zero-byte upload therefore leaves the previously saved background record
                    // untouched.
                    if (file.Bytes.Length == 0)
                    {
                        context.Response.StatusCode = 400;
                        await WebServer.WriteJsonResponse(context, new
                        {
                            success = false,
                            error = "missing_image_data"
                        });
                        return;
                    }

                    // The MIME type is taken from the bytes, not from the file name or the request
                    // headers. A blank result is treated as an unsupported image and answered with
                    // 400, again without writing anything.
                    var type_ = WebServer.DetectImageMimeType(file.Bytes);

                    if (string.IsNullOrWhiteSpace(type_))
                    {
                        context.Response.StatusCode = 400;
                        await WebServer.WriteJsonResponse(context, new
                        {
                            success = false,
                            error = "unsupported_image_type"
                        });
                        return;
                    }

                    // The stored record keeps the image twice, once as plain base64 and once
                    // inside a data URL. For example, a 300000-byte image becomes 400000 base64
                    // characters, stored twice, so the record is roughly 2.7 times the image size.
                    string imageBase64 = Convert.ToBase64String(file.Bytes);

                    // The image exists on disk only inside this JSON record; no separate image
                    // file is written. savedAtUtc uses the round-trip "o" format, which keeps the
                    // full UTC timestamp with its offset marker.
                    var background = new
                    {
                        success = true,
                        backgroundImg = "custom",
                        fileName = Path.GetFileName(file.FileName),
                        mimeType = type_,
                        sizeBytes = file.Bytes.Length,
                        base64 = imageBase64,
                        dataUrl = "data:" + type_ + ";base64," + imageBase64,
                        savedAtUtc = DateTime.UtcNow.ToString("o")
                    };

                    // GetCustomBackgroundJsonPath decides the location. Each successful upload
                    // replaces the previous record as a whole, so only one custom background is
                    // ever kept.
                    string path = GetCustomBackgroundJsonPath();

                    // The parent folder is created first because WriteAllTextAsync does not create
                    // missing directories. On a first upload the write would otherwise throw and
                    // end in the 500 handler.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));

                    await File.WriteAllTextAsync(
                        path,
                        JsonConvert.SerializeObject(background, Formatting.Indented),
                        Encoding.UTF8);

                    // The reply echoes the metadata and the saved path but not the base64 data.
                    // The response therefore stays small however large the image is.
                    context.Response.StatusCode = 200;
                    await WebServer.WriteJsonResponse(context, new
                    {
                        success = true,
                        backgroundImg = "custom",
                        savedPath = path,
                        fileName = Path.GetFileName(file.FileName),
                        mimeType = type_,
                        sizeBytes = file.Bytes.Length
                    });
                }
                catch (InvalidOperationException ex)
                {
                    // An InvalidOperationException is reported as a client error, with its own
                    // message passed through unchanged. This covers one thrown while the upload is
                    // read as well as in later steps.
                    context.Response.StatusCode = 400;
                    await WebServer.WriteJsonResponse(context, new
                    {
                        success = false,
                        error = ex.Message
                    });
                }
                catch (Exception ex)
                {
                    // Any other exception, including disk and serialization errors, becomes a 500
                    // with the fixed code image_upload_failed and the exception message in detail.
                    context.Response.StatusCode = 500;
                    await WebServer.WriteJsonResponse(context, new
                    {
                        success = false,
                        error = "image_upload_failed",
                        detail = ex.Message
                    });
                }
                // This return keeps the image branch from reaching the shared plain-text
                // acknowledgement; its JSON reply has already been written.
                return;
            }
      else
      {
        // Every remaining branch works on the whole body as one string. StreamReader's default
        // decoding is UTF-8 with byte-order-mark detection, and the request's declared charset is
        // ignored. ReadToEnd blocks this thread until the client has sent the entire body.
        using var reader = new StreamReader(context.Request.InputStream);
        string jsonData = reader.ReadToEnd();

        // All social actions share one handler that also receives the type. That handler decides
        // for each action which fields of jsonData it reads and how it answers.
        if (type == RequestType.SocialSendRequest ||
          type == RequestType.SocialRespondRequest ||
          type == RequestType.SocialRemoveFriend ||
          type == RequestType.SocialBlockUser ||
          type == RequestType.SocialUnblockUser ||
          type == RequestType.SocialPrivacy ||
          type == RequestType.SocialRevokeScreenshotShare)
        {
          await HandleSocialPostRequestAsync(context, type, jsonData);
          return;
        }
        else if (type == RequestType.Launcher)
        {
          // The launcher writes its reply bodies by hand: it sets the status, content type and
          // explicit length, then calls Close. Every early exit repeats this sequence before
          // returning, unlike the branches that use WriteJsonResponse.
          try
          {
            // The target sim is looked for in three body shapes, in this order: a JSON object with
            // sim or version, then form pairs, then the bare body. The first non-blank value found
            // wins and later shapes are not tried.
            string sim = "";
            // Deserialization errors are swallowed here. A form-encoded or bare body is not a JSON
            // object, so it falls through to the next parser instead of failing the whole request.
            try
            {
              Dictionary<string, string> values = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonData);
              if (values != null)
              {
                // sim takes precedence over version when both keys are present. A JSON object
                // containing neither key leaves sim empty, so the fallbacks below run.
                if (values.TryGetValue("sim", out string simValue))
                  sim = simValue;
                else if (values.TryGetValue("version", out string versionValue))
                  sim = versionValue;
              }
            }
            catch { }
            // The form fallback runs only when the JSON step found nothing and the body contains
            // an equals sign. For example, the body version=2020 fails JSON parsing, splits into
            // one pair, decodes the name version and sets sim to 2020.
            if (string.IsNullOrWhiteSpace(sim) && jsonData.Contains("="))
            {
              foreach (string pair in jsonData.Split('&', StringSplitOptions.RemoveEmptyEntries))
              {
                // A split count of 2 keeps any further equals signs inside the value. Pairs
                // without an equals sign are skipped rather than failing the request.
                string[] parts = pair.Split('=', 2, StringSplitOptions.None);
                if (parts.Length != 2)
                  continue;
                // Names are URL-decoded, trimmed and lowercased, so SIM or Version also match. The
                // first matching pair ends the scan, and later pairs are ignored.
                string name = WebUtility.UrlDecode(parts[0]).Trim().ToLowerInvariant();
                string value = WebUtility.UrlDecode(parts[1]).Trim();
                if (name == "sim" || name == "version")
                {
                  sim = value;
                  break;
                }
              }
            }
            // As a last resort the whole body is used, trimmed and stripped of surrounding quotes.
            // A raw 2024 and a quoted "2024" therefore both work.
            if (string.IsNullOrWhiteSpace(sim))
              sim = jsonData.Trim().Trim('"');
            // Normalization lowercases the value, removes the substrings msfs and flight
            // simulator, and then removes all spaces. For example, MSFS 2024 becomes msfs 2024,
            // then " 2024", then 2024. Any other leftover text stops the value from equalling a
            // year.
            sim = sim.Trim().ToLowerInvariant().Replace("msfs", "").Replace("flight simulator", "").Replace(" ", "");
            // Only the exact strings 2020 and 2024 are accepted. Everything else, including an
            // empty body, is answered 400 invalid_sim before any settings or detection lookup.
            if (sim != "2020" && sim != "2024")
            {
              byte[] invalidBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
              {
                success = false,
                error = "invalid_sim",
                message = "POST parameter must be either 2020 or 2024."
              }));
              context.Response.StatusCode = 400;
              context.Response.ContentType = "application/json; charset=utf-8";
              context.Response.ContentLength64 = (long)invalidBytes.Length;
              await context.Response.OutputStream.WriteAsync(invalidBytes, 0, invalidBytes.Length);
              context.Response.Close();
              return;
            }
            // simKey selects the matching entry in the saved directory settings. defaultExeName is
            // used only as the reported exe name when the settings carry none.
            string simKey = sim == "2024" ? "MSFS2024" : "MSFS";
            string defaultExeName = sim == "2024" ? "FlightSimulator2024.exe" : "FlightSimulator.exe";
            // The settings lookup tolerates a null dictionary, a missing key and a null entry. Any
            // of these leaves launch null, so every settings value below is null and
            // auto-detection takes over.
            Dictionary<string, Program.MsfsSimDirectories> directories = Program.TryLoadMsfsDirectoriesFromSettings();
            Program.MsfsLaunchInfo launch = null;
            if (directories != null && directories.TryGetValue(simKey, out Program.MsfsSimDirectories simDirectories) && simDirectories != null)
              launch = simDirectories.Launch;
            string settingsExePath = launch?.ExePath;
            string settingsWorkingDirectory = launch?.WorkingDirectory;
            string settingsExeName = launch?.ExeName;
            // launchSource records whether the path came from settings or from auto-detection. It
            // is echoed in every reply, so a caller can tell which lookup produced the path.
            bool settingsPathFound = !string.IsNullOrWhiteSpace(settingsExePath);
            string exePath = settingsPathFound ? settingsExePath.Trim() : null;
            string launchSource = settingsPathFound ? "settings" : "auto";
            // Auto-detection runs only when settings gave no usable path. A blank detected path is
            // normalized to null, so the existence check below treats both cases the same way.
            if (string.IsNullOrWhiteSpace(exePath))
            {
              Program.MsfsExePaths msfsExePaths = Program.DetectMsfsExePaths();
              exePath = sim == "2024" ? msfsExePaths.FlightSimulator2024ExePath : msfsExePaths.FlightSimulator2020ExePath;
              exePath = string.IsNullOrWhiteSpace(exePath) ? null : exePath.Trim();
            }
            // exeName appears in the replies only. Starting the process uses exePath alone.
            string exeName = !string.IsNullOrWhiteSpace(settingsExeName) ? settingsExeName.Trim() : defaultExeName;
            // When exePath is set, which is the only case that reaches the launch, the working
            // directory is the exe's own folder. If GetDirectoryName returns null, an empty string
            // is used instead.
            string workingDirectory = !string.IsNullOrWhiteSpace(exePath)
              ? Path.GetDirectoryName(exePath) ?? ""
              : (!string.IsNullOrWhiteSpace(settingsWorkingDirectory) ? settingsWorkingDirectory.Trim() : "");
            // A path that is blank or missing on disk gives 404. The reply carries diagnostic
            // fields, including whether a settings path was found, and no start is attempted.
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
            {
              string str = JsonConvert.SerializeObject(new
              {
                success = false,
                error = "sim_exe_not_detected",
                sim = sim,
                simKey = simKey,
                exeName = exeName,
                exePath = exePath,
                source = launchSource,
                settingsPathFound = settingsPathFound
              });
              byte[] notFoundBytes = Encoding.UTF8.GetBytes(str);
              context.Response.StatusCode = 404;
              context.Response.ContentType = "application/json; charset=utf-8";
              context.Response.ContentLength64 = (long)notFoundBytes.Length;
              await context.Response.OutputStream.WriteAsync(notFoundBytes, 0, notFoundBytes.Length);
              context.Response.Close();
              return;
            }
            // The chosen source and path are logged before the start. They are recorded even if
            // Process.Start throws.
            Console.WriteLine($"Launching {simKey} from {launchSource}: {exePath}");
            // With UseShellExecute true the exe is started through the Windows shell, independent
            // of this server. Process.Start returns null when no new process resource was started,
            // and that case is reported as 500 rather than as success.
            if (Process.Start(new ProcessStartInfo()
            {
              FileName = exePath,
              WorkingDirectory = workingDirectory,
              UseShellExecute = true
            }) == null)
            {
              byte[] failedBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
              {
                success = false,
                error = "process_start_returned_null",
                sim = sim,
                simKey = simKey,
                exeName = exeName,
                exePath = exePath,
                workingDirectory = workingDirectory,
                source = launchSource
              }));
              context.Response.StatusCode = 500;
              context.Response.ContentType = "application/json; charset=utf-8";
              context.Response.ContentLength64 = (long)failedBytes.Length;
              await context.Response.OutputStream.WriteAsync(failedBytes, 0, failedBytes.Length);
              context.Response.Close();
              return;
            }
            // Success means only that the start call returned a process. Nothing here waits for
            // the simulator to load or monitors it.
            byte[] launchedBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
            {
              success = true,
              launched = true,
              sim = sim,
              simKey = simKey,
              exeName = exeName,
              exePath = exePath,
              workingDirectory = workingDirectory,
              source = launchSource
            }));
            context.Response.StatusCode = 200;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = (long)launchedBytes.Length;
            await context.Response.OutputStream.WriteAsync(launchedBytes, 0, launchedBytes.Length);
            context.Response.Close();
          }
          catch (Exception ex)
          {
            // Any exception in the launcher is reported as launcher_exception with its message.
            // This includes a throw from Process.Start for a path it cannot open.
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
            {
              success = false,
              error = "launcher_exception",
              detail = ex.Message
            }));
            context.Response.StatusCode = 500;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = (long)bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
            context.Response.Close();
          }
          return;
        }
        else if (type == RequestType.InstallStream)
        {
          // The install stream request expects a JSON object of strings with userID and stream.
          // All checks run before any cloud call is made.
          try
          {
            Dictionary<string, string> source = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonData);
            // The checks are chained with short-circuit ||, so the out variables result and s2 are
            // read only in the else branch, after every check has passed. A failed check gets a
            // plain-text 400.
            if (source == null || !source.TryGetValue("userID", out string s1) || string.IsNullOrWhiteSpace(s1) || !int.TryParse(s1, out int result) || !source.TryGetValue("stream", out string s2) || string.IsNullOrWhiteSpace(s2))
            {
              context.Response.StatusCode = 400;
              byte[] bytes = Encoding.UTF8.GetBytes("Missing or invalid userID or stream");
              context.Response.ContentType = "text/plain";
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            else
            {
              // The stream name is trimmed and lowercased before validation. For example, " Beta "
              // becomes beta and passes, while "beta 2" or a 33-character name fails the pattern
              // of 1 to 32 lowercase letters, digits, underscores or hyphens.
              string Input = s2.Trim().ToLowerInvariant();
              if (!Regex.IsMatch(Input, "^[a-z0-9_-]{1,32}$"))
              {
                context.Response.StatusCode = 400;
                byte[] bytes = Encoding.UTF8.GetBytes("Invalid stream");
                context.Response.ContentType = "text/plain";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
              }
              else
              {
                // The cloud update is a form post carrying the parsed userID, the normalized
                // stream and Program.MachineEntropy. The disposable client and content are
                // released when the using blocks end.
                using (HostedHttpClient client = new HostedHttpClient())
                {
                  using (FormUrlEncodedContent content = new FormUrlEncodedContent(new KeyValuePair<string, string>[3]
                  {
                    new KeyValuePair<string, string>("userID", result.ToString()),
                    new KeyValuePair<string, string>("stream", Input),
                    new KeyValuePair<string, string>("macEnt", Program.MachineEntropy)
                  }))
                  {
                    string requestUri = "https://api2.lanronor.example/stream/update.php";
                    Console.WriteLine("Posting install stream update:");
                    Console.WriteLine("URL: " + requestUri);
                    Console.WriteLine("userID: " + result.ToString());
                    Console.WriteLine("stream: " + Input);
                    // The machine value is written to the log only as a placeholder, while the
                    // other fields are logged in full.
                    Console.WriteLine("macEnt: [redacted]");
                    using (HttpResponseMessage response = await client.PostAsync(requestUri, (HttpContent)content))
                    {
                      string str = await response.Content.ReadAsStringAsync();
                      Console.WriteLine($"Cloud install stream status: {(int)response.StatusCode} {response.ReasonPhrase}");
                      Console.WriteLine("Cloud install stream response: " + str);
                      // A non-success status throws with the cloud's body in the message. The
                      // catch below turns that into a plain-text 500, so the 200 reply is written
                      // only after the cloud has accepted the change.
                      if (!response.IsSuccessStatusCode)
                        throw new Exception("Cloud install stream update failed: " + str);
                    }
                  }
                }
                // The reply echoes the normalized stream, not the raw input. A client that sent "
                // Beta " sees beta.
                context.Response.StatusCode = 200;
                byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
                {
                  updated = true,
                  stream = Input
                }));
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = (long)bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
              }
            }
          }
          catch (Exception ex2)
          {
            // Parse errors, network errors and cloud rejections all arrive here as a plain-text
            // 500 carrying the exception message.
            context.Response.StatusCode = 500;
            byte[] bytes = Encoding.UTF8.GetBytes("Install stream update failed: " + ex2.Message);
            context.Response.ContentType = "text/plain";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
          }
          return;
        }
        else if (type == RequestType.LastState)
        {
          // The raw body replaces whatever was stored in the static field before, without being
          // parsed. This branch writes no reply and ends at the shared acknowledgement.
          WebServer._storedJson = jsonData;
          Console.WriteLine(WebServer._storedJson);
          Console.WriteLine("Received and stored JSON data via POST request.");
        }
        else if (type == RequestType.OAuthVatsimValidate)
        {
          try
          {
            // Only accessToken is read from the body. A missing object or key gives null and a
            // fixed 400 JSON body, without contacting the network.
            Dictionary<string, string> source = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonData);
            string Input = source != null && source.TryGetValue("accessToken", out string s3) ? s3 : (string)null;
            if (string.IsNullOrWhiteSpace(Input))
            {
              context.Response.StatusCode = 400;
              byte[] bytes = Encoding.UTF8.GetBytes("{\"valid\":false,\"error\":\"missing_access_token\"}");
              context.Response.ContentType = "application/json";
              context.Response.ContentLength64 = (long)bytes.Length;
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            else
            {
              // A token the network rejects is not an HTTP error here. The reply is 200 with valid
              // false, so the outcome travels in the body field, not in the status.
              WebServer.VatsimUserResult result = await WebServer.GetVatsimUser(Input);
                            if (!result.Success)
                            {
                                context.Response.StatusCode = 200;
                                byte[] bytes = Encoding.UTF8.GetBytes("{\"valid\":false}");
                                context.Response.ContentType = "application/json";
                                context.Response.ContentLength64 = (long)bytes.Length;
                                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                            }
                            else
                            {
                                // The user record is persisted before the reply is built. A
                                // failure while writing the reply still leaves the signed-in user
                                // saved.
                                SaveVatsimUser(result.RawJson);
                                object data_;
                                // RawJson is parsed again so the reply nests the user as a JSON
                                // object rather than an escaped string. If it does not parse, the
                                // raw text is sent as a string instead.
                                try
                                {
                                    data_ = JsonConvert.DeserializeObject<object>(result.RawJson);
                                }
                                catch
                                {
                                    data_ = result.RawJson;
                                }
                                string json = JsonConvert.SerializeObject(new { valid = true, user = data_ });
                                byte[] bytes = Encoding.UTF8.GetBytes(json);
                                context.Response.StatusCode = 200;
                                context.Response.ContentType = "application/json";
                                context.Response.ContentLength64 = (long)bytes.Length;
                                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                            }
                        }
          }
          catch (Exception ex)
          {
            // Unexpected failures, such as a malformed request body, give 500 with valid false and
            // the exception message in details.
            context.Response.StatusCode = 500;
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { valid = false, error = "unexpected_error", details = ex.Message }));
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = (long)bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
          }
          return;
        }
        else if (type == RequestType.AnalyticsAppActive)
        {
          // The analytics handler receives the body that was already read and writes its own
          // reply.
          await HandleAnalyticsAppActiveAsync(context, jsonData);
          return;
        }
        else if (type == RequestType.OAuthVatsimRefresh)
        {
          try
          {
            Dictionary<string, string> source = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonData);
            // Only refreshToken is read. A blank or missing value gives 400 without contacting the
            // network.
            string refreshToken = source != null && source.TryGetValue("refreshToken", out string s4) ? s4 : (string)null;
            if (string.IsNullOrWhiteSpace(refreshToken))
            {
              context.Response.StatusCode = 400;
              byte[] bytes = Encoding.UTF8.GetBytes("{\"success\":false,\"error\":\"missing_refresh_token\"}");
              context.Response.ContentType = "application/json";
              context.Response.ContentLength64 = (long)bytes.Length;
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            else
            {
              WebServer.TokenExchangeResult TokenResult = await WebServer.RefreshVatsimToken(refreshToken);
                            // A failed refresh, or a result without a token, clears the stored
                            // session before replying. The reply is still 200, and cleared true
                            // tells the client that the local session is gone.
                            if (!TokenResult.Success || TokenResult.Token == null)
                            {
                                await ClearVatsimSessionAsync();
                                context.Response.StatusCode = 200;
                                byte[] failedBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
                                {
                                    success = false,
                                    error = "refresh_failed",
                                    cleared = true
                                }));
                                context.Response.ContentType = "application/json";
                                context.Response.ContentLength64 = (long)failedBytes.Length;
                                context.Response.OutputStream.Write(failedBytes, 0, failedBytes.Length);
                                return;
                            }

                // Tokens are saved before the user lookup, so a failed lookup cannot lose them.
                // When the server sends no new refresh token, the old one is kept: a response with
                // only access_token stores the new access token together with the refresh token
                // the client sent.
                WebServer.SaveVatsimTokens(TokenResult.Token.access_token, string.IsNullOrWhiteSpace(TokenResult.Token.refresh_token) ? refreshToken : TokenResult.Token.refresh_token);
              // The user lookup is best effort. If it fails, user stays null in the reply, but
              // success stays true because the tokens themselves were refreshed.
              WebServer.VatsimUserResult UserResult = await WebServer.GetVatsimUser(TokenResult.Token.access_token);
              object data_ = (object) null;
              if (UserResult.Success)
              {
                WebServer.SaveVatsimUser(UserResult.RawJson);
                try
                {
                  data_ = JsonConvert.DeserializeObject<object>(UserResult.RawJson);
                }
                catch
                {
                  data_ = (object)UserResult.RawJson;
                }
              }
              // The reply hands the tokens back to the client as well as storing them locally. The
              // refresh token falls back to the one sent when the server returned a blank one.
              string json = JsonConvert.SerializeObject(new
              {
                success = true,
                accessToken = TokenResult.Token.access_token,
                refreshToken = string.IsNullOrWhiteSpace(TokenResult.Token.refresh_token) ? refreshToken : TokenResult.Token.refresh_token,
                user = data_
              });
              byte[] bytes = Encoding.UTF8.GetBytes(json);
              context.Response.StatusCode = 200;
              context.Response.ContentType = "application/json";
              context.Response.ContentLength64 = (long)bytes.Length;
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
          }
          catch (Exception ex)
          {
            // Any exception, including a malformed body or a failed token save, gives 500 with
            // success false and the message in details.
            context.Response.StatusCode = 500;
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
            {
              success = false,
              error = "unexpected_error",
              details = ex.Message
            }));
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = (long)bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
          }
          return;
        }
                else if (type == RequestType.Settings)
                {
                    // TrySaveSettingsJson receives the raw body and a fixed source label. When it
                    // returns false nothing is saved and the client gets 400; on success this
                    // branch writes no body and ends at the shared acknowledgement.
                    if (!WebServer.TrySaveSettingsJson(jsonData, "/lanronor/settings/store"))
                    {
                        context.Response.StatusCode = 400;
                        byte[] bytes = Encoding.UTF8.GetBytes("{\"error\":\"Settings JSON was invalid and was not saved.\"}");
                        context.Response.ContentType = "application/json";
                        context.Response.ContentLength64 = (long)bytes.Length;
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        return;
                    }

                    Console.WriteLine("Received and safely stored Settings JSON via POST request.");
                }
        else if (type == RequestType.User)
        {
          try
          {
            // The signed-in session is verified first. Without one, the status depends on
            // Program.AuthenticationFailure: 503 when it is authentication_unavailable, otherwise
            // 401, and that failure text is returned as the error.
            var session = await Program.GetVerifiedSessionAsync();
            if (session == null)
            {
              context.Response.StatusCode = Program.AuthenticationFailure == "authentication_unavailable" ? 503 : 401;
              await WebServer.WriteJsonResponse(context, new { error = Program.AuthenticationFailure });
              return;
            }

            // The body must be a bare integer equal to the session's userId. For example, session
            // userId 42 with body 42 passes, while body {"id":42} fails int.TryParse. That body,
            // like any other user's ID, is answered 401 session_user_mismatch.
            if (!int.TryParse(session["userId"], out int signedInUserId) || !int.TryParse(jsonData, out int requestedUserId) || requestedUserId != signedInUserId)
            {
              context.Response.StatusCode = 401;
              await WebServer.WriteJsonResponse(context, new { error = "session_user_mismatch" });
              return;
            }

            // Details are fetched for the verified session ID. The reply reports only success, not
            // the details themselves.
            await WebServer.GetUserDetails(signedInUserId, GenerateKey.GetKey());
            await WebServer.WriteJsonResponse(context, new { success = true });
          }
          catch (UnauthorizedAccessException)
          {
            // Failures map to fixed statuses. UnauthorizedAccessException becomes 401
            // sign_in_required, InvalidDataException becomes 502 with its message, and anything
            // else becomes 503 apps_unavailable, with only the exception type name logged.
            context.Response.StatusCode = 401;
            await WebServer.WriteJsonResponse(context, new { error = "sign_in_required" });
          }
          catch (InvalidDataException ex)
          {
            context.Response.StatusCode = 502;
            await WebServer.WriteJsonResponse(context, new { error = ex.Message });
          }
          catch (Exception ex)
          {
            Console.WriteLine("App synchronisation failed: " + ex.GetType().Name);
            context.Response.StatusCode = 503;
            await WebServer.WriteJsonResponse(context, new { error = "apps_unavailable" });
          }
          return;
        }
        else if (type == RequestType.ProfileImage)
        {
          try
          {
            // dataUrl is read from a JSON object, and a missing key becomes an empty string.
            // JObject.Parse throws JsonReaderException on a malformed body, which the outer catch
            // answers 400 invalid_json.
            string str1 = JObject.Parse(jsonData)["dataUrl"]?.ToString() ?? "";
            // The cap counts characters of the data URL, not decoded bytes. 14680064 is 14 × 1024
            // × 1024, which is about 10.5 MiB of image once the base64 is decoded.
            if (string.IsNullOrWhiteSpace(str1) || str1.Length > 14680064)
            {
              context.Response.StatusCode = 400;
              await WebServer.WriteJsonResponse(context, new
              {
                success = false,
                error = "missing_or_oversized_image"
              });
              return;
            }
            // A social access token is required before any conversion or upload work; without one
            // the reply is 401.
            if (!WebServer.TryGetSocialAccessToken(out string accessToken))
            {
              context.Response.StatusCode = 401;
              await WebServer.WriteJsonResponse(context, new
              {
                success = false,
                error = "signed_in_user_unavailable"
              });
              return;
            }
            // NormalizeProfileImageBase64 produces the value that is both uploaded and echoed back
            // to the client, so both always match.
            string value = WebServer.NormalizeProfileImageBase64(str1);
            using (var client = new HostedHttpClient())
            {
              using (var content = new FormUrlEncodedContent(new KeyValuePair<string, string>[1]
              {
                new KeyValuePair<string, string>("userImg", value)
              }))
              {
                // The update is a form post with bearer authentication. The Origin header is set
                // to Program.ConnectorLocalOrigin, and TryAddWithoutValidation adds the headers
                // without the library's format checks.
                using (var request = new HttpRequestMessage(HttpMethod.Post, "https://api2.lanronor.example/user/updateProfileImage.php"))
                {
                  request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                  request.Headers.TryAddWithoutValidation("Origin", Program.ConnectorLocalOrigin);
                  request.Headers.TryAddWithoutValidation("Accept", "application/json");
                  request.Content = (HttpContent) content;
                  using (HttpResponseMessage response = await client.SendAsync(request))
                  {
                    string responseText = await response.Content.ReadAsStringAsync();
                    // A non-success cloud status is mirrored as this reply's status, with the
                    // cloud's raw body in detail.
                    if (!response.IsSuccessStatusCode)
                    {
                      context.Response.StatusCode = (int) response.StatusCode;
                      await WebServer.WriteJsonResponse(context, new
                      {
                        success = false,
                        error = "profile_image_update_rejected",
                        detail = responseText
                      });
                    }
                    else
                    {
                      try
                      {
                        // A 2xx response can still reject the change. num becomes 1 only when the
                        // JSON has a success field that is explicitly false; a missing field, true
                        // or null all count as accepted. For example,
                        // {"success":false,"error":"too_large"} gives 400 with error too_large.
                        JObject jobject = JObject.Parse(responseText);
                        JToken jtoken = jobject["success"];
                        bool? nullable;
                        int num;
                        if (jtoken == null)
                        {
                          num = 0;
                        }
                        else
                        {
                          nullable = jtoken.Value<bool?>();
                          bool flag = false;
                          num = nullable.GetValueOrDefault() == flag & nullable.HasValue ? 1 : 0;
                        }
                        if (num != 0)
                        {
                          context.Response.StatusCode = 400;
                          await WebServer.WriteJsonResponse(context, new
                          {
                            success = false,
                            error = (jobject["error"]?.ToString() ?? "profile_image_update_rejected")
                          });
                          return;
                        }
                      }
                      catch (JsonReaderException) { }
                      // The 100 by 100 PNG dimensions in this reply are those of the image that
                      // NormalizeProfileImageBase64 makes.
                      context.Response.StatusCode = 200;
                      await WebServer.WriteJsonResponse(context, new
                      {
                        success = true,
                        width = 100,
                        height = 100,
                        mimeType = "image/png",
                        userImg = value
                      });
                    }
                  }
                }
              }
            }
          }
          catch (JsonReaderException)
          {
            // This catch is reached by parse errors from the request body, since the cloud reply's
            // parse error is handled inside the branch.
            context.Response.StatusCode = 400;
            await WebServer.WriteJsonResponse(context, new
            {
              success = false,
              error = "invalid_json"
            });
          }
          catch (InvalidOperationException ex)
          {
            // An InvalidOperationException from the steps above is a client error, and its message
            // becomes the error code.
            context.Response.StatusCode = 400;
            await WebServer.WriteJsonResponse(context, new
            {
              success = false,
              error = ex.Message
            });
          }
          catch (Exception ex)
          {
            context.Response.StatusCode = 500;
            await WebServer.WriteJsonResponse(context, new
            {
              success = false,
              error = "profile_image_upload_failed",
              detail = ex.Message
            });
          }
          return;
        }
        else if (type == RequestType.Fuel)
        {
          try
          {
            // The body must deserialize to TanksData. A null result is thrown as an exception so
            // that it shares the 500 fuel_set_failed reply.
            TanksData nullable = JsonConvert.DeserializeObject<TanksData>(jsonData);
            if (nullable == null)
              throw new Exception("Invalid fuel payload.");

            // Every order first cancels the pending job tracked by the first call, without a
            // status broadcast, then resets the fueling status; both calls are tagged with
            // /setfuel. They run before routing, so each route starts from a reset status.
            CancelGsxFuelJobForNonGsxOrder("/setfuel", rejectIfActive: false);
            ResetFuelingStatusForNewOrder("/setfuel");

            // The route is resolved once and logged. Each named route below awaits its own
            // handler, which writes the reply and then returns.
            FuelAircraftRouteMatch fuelAircraftRoute = ResolveFuelAircraftRoute();
            LogFuelAircraftRoute(fuelAircraftRoute);

            // This route passes the raw tank data on unchanged, instead of converting it to one
            // target total first.
            if (fuelAircraftRoute.Route == "tfdi_md11")
            {
              await HandleTfdiMd11FuelFromTanksDataAsync(context, nullable);
              return;
            }
            else if (IsEldadexCduFuelRoute(fuelAircraftRoute.Route))
            {
              Console.WriteLine(
                $"[FuelOrchestrator] {GetEldadexCduFuelDisplayName(fuelAircraftRoute.Route)} detected by fuel route '{fuelAircraftRoute.Label}'. Using {GetEldadexCduFuelDisplayPath(fuelAircraftRoute.Route)} FS ACTIONS fuel route.");

              await HandleEldadexFuelFromTanksDataAsync(context, nullable, fuelAircraftRoute.Route);
              return;
            }
            else if (fuelAircraftRoute.Route == "flybywire_a32nx" || fuelAircraftRoute.Route == "flybywire_a380x")
            {
              // Total-target routes reduce the order to one final total in kilograms and pass the
              // current total alongside it to their handler.
              double requestedTargetKg = GetRequestedFinalFuelKg(nullable);
              double currentTotalKg = GetCurrentTotalFuelKg();

              // The delivery mode comes from duration alone. For example, duration 90 gives
              // progressive, method number 2 and 90 seconds, while duration 0 or less gives
              // instant, method number 1 and 0 seconds, because Math.Max clamps a negative such as
              // -5 to 0.
              FuelDeliverySelection deliverySelection = new FuelDeliverySelection
              {
                Method = nullable.duration <= 0 ? "instant" : "progressive",
                MethodNumber = nullable.duration <= 0 ? 1 : 2,
                DurationSeconds = Math.Max(0, nullable.duration)
              };

              Console.WriteLine(
                $"[FuelOrchestrator] {GetFbwAircraftDisplayName(Location.title ?? "")} detected by fuel route '{fuelAircraftRoute.Label}'. Using FBW fuel route.");

              // Location.title is passed as the aircraft title, or an empty string when none has
              // been reported.
              await ApplyUnifiedFbwA32nxFuelAsync(context, requestedTargetKg, currentTotalKg, deliverySelection, Location.title ?? "");
              return;
            }
            else if (fuelAircraftRoute.Route == "fslabs_setfuel")
            {
              double requestedTargetKg = GetRequestedFinalFuelKg(nullable);
              double currentTotalKg = GetCurrentTotalFuelKg();

              FuelDeliverySelection deliverySelection = new FuelDeliverySelection
              {
                Method = nullable.duration <= 0 ? "instant" : "progressive",
                MethodNumber = nullable.duration <= 0 ? 1 : 2,
                DurationSeconds = Math.Max(0, nullable.duration)
              };

              Console.WriteLine(
                $"[FuelOrchestrator] FSLabs aircraft detected by fuel route '{fuelAircraftRoute.Label}'. Using FSLabs SetFuel HTTP endpoint route.");

              // The same delivery selection is used here; only the handler that applies it
              // differs.
              await ApplyUnifiedFslabsFuelAsync(context, requestedTargetKg, currentTotalKg, deliverySelection, Location.title ?? "");
              return;
            }
            else if (
              fuelAircraftRoute.Route == "bbs_757_setfuel" ||
              fuelAircraftRoute.Route == "inibuilds_setfuel" ||
              fuelAircraftRoute.Route == "inibuilds_a380_commbus" ||
              fuelAircraftRoute.Route == "inibuilds_a220_commbus")
            {
              double requestedTargetKg = GetRequestedFinalFuelKg(nullable);
              double currentTotalKg = GetCurrentTotalFuelKg();

              FuelDeliverySelection deliverySelection = new FuelDeliverySelection
              {
                Method = nullable.duration <= 0 ? "instant" : "progressive",
                MethodNumber = nullable.duration <= 0 ? 1 : 2,
                DurationSeconds = Math.Max(0, nullable.duration)
              };

              // These four routes share one total-target handler, and the route string is passed
              // so the handler can tell them apart.
              await ApplyUnifiedTotalTargetFuelAsync(
                context,
                requestedTargetKg,
                currentTotalKg,
                deliverySelection,
                Location.title ?? "",
                fuelAircraftRoute.Route);
              return;
            }
            else
            {
              // This is the legacy path for aircraft without a dedicated route. It writes no reply
              // itself and ends at the shared acknowledgement, so the client only learns that the
              // order was accepted.
              if (nullable.duration <= 0)
              {
                double currentTotalKg = GetCurrentTotalFuelKg();
                // Instant fueling first cancels any progressive task still running, then
                // increments the shared operation counter that progressive tasks take their id
                // from. The status operation starts only after both.
                _fuelingCancellationTokenSource?.Cancel();
                Interlocked.Increment(ref _fuelingOperationId);

                BeginFuelingStatusOperation(
                  currentTotalKg,
                  GetRequestedFinalFuelKg(nullable),
                  "legacy generic instant fuel");

                // FuelInstantly runs synchronously on this request thread, and _isFueling is
                // cleared right after it. The flag is therefore already false when the reply goes
                // out.
                FuelInstantly(nullable);
                _isFueling = false;
              }
              else
              {
                double currentTotalKg = GetCurrentTotalFuelKg();
                // The previous token source is cancelled before it is replaced. A running
                // progressive task sees the cancellation, while the new task gets a fresh token.
                _fuelingCancellationTokenSource?.Cancel();
                _fuelingCancellationTokenSource = new CancellationTokenSource();

                CancellationToken fuelingToken = _fuelingCancellationTokenSource.Token;
                // operationId is the counter value after the increment, and it is handed to the
                // new task. Interlocked gives each concurrent order a distinct id.
                long operationId = Interlocked.Increment(ref _fuelingOperationId);

                BeginFuelingStatusOperation(
                  currentTotalKg,
                  GetRequestedFinalFuelKg(nullable),
                  "legacy generic progressive fuel");

                // The progressive task is started but not awaited. It is kept in
                // _currentFuelingTask, and the request finishes while fueling continues.
                _currentFuelingTask = ProgressiveFueling(
                  nullable,
                  token: fuelingToken,
                  operationId: operationId);
              }
            }
          }
          catch (Exception ex)
          {
            // Any failure while parsing, routing or starting fuel, including a null payload, is
            // reported as 500 fuel_set_failed with the message.
            context.Response.StatusCode = 500;
            await WebServer.WriteJsonResponse(context, new
            {
              success = false,
              error = "fuel_set_failed",
              detail = ex.Message
            });
            return;
          }
        }
        else if (type == RequestType.CreateUser)
        {
          // The body is a bare user ID. Surrounding quotes, spaces and line breaks are trimmed, so
          // a quoted 123 followed by a newline becomes 123; inner text is kept unchanged.
          string key = jsonData.Trim(new char[4] { '"', ' ', '\n', '\r' });
          if (!string.IsNullOrWhiteSpace(key))
          {
            bool created = false;
            // The settings change runs through TryUpdateSettings with a callback. The callback
            // returns false when the key already exists, which leaves that entry untouched and
            // created false.
            if (!TryUpdateSettings(settings =>
            {
              if (settings[key] != null)
              {
                return false;
              }

              // A new entry nests the ID under index, with the username temp.
              settings[key] = new JObject { ["index"] = new JObject { ["userID"] = key, ["username"] = "temp" } };
              created = true;
              return true;
            }, $"create user {key}"))
            {
              // A false result from TryUpdateSettings is answered 500 with no body.
              context.Response.StatusCode = 500;
              return;
            }

            // Both new and existing IDs end at the shared acknowledgement; only the log line
            // differs.
            if (created)
            {
              Console.WriteLine("Created new user ID entry: " + key);
            }
            else
            {
              Console.WriteLine("User ID " + key + " already exists.");
            }
          }
          else
          {
            Console.WriteLine("Invalid or missing user ID.");
            // A blank body gets 400 with a fixed JSON error, and the settings are never touched.
            context.Response.StatusCode = 400;
            context.Response.OutputStream.Write(Encoding.UTF8.GetBytes("{\"error\": \"Invalid or missing user ID.\"}"));
            return;
          }
        }
        else if (type == RequestType.SaveEditedScreenshot)
        {
          try
          {
            // The body is expected to carry id, dataUrl and an optional overwrite flag.
            var data = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonData);
            if (data == null) throw new Exception("Invalid JSON");

            string id = data.TryGetValue("id", out var idO) ? Convert.ToString(idO) : null;
            string dataUrl = data.TryGetValue("dataUrl", out var durlO) ? Convert.ToString(durlO) : null;
            // overwrite counts only when it is a real JSON boolean true. The string "true" is
            // ignored.
            bool overwrite = data.TryGetValue("overwrite", out var ow) && ow is bool && (bool)ow;

            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(dataUrl))
              throw new Exception("Missing 'id' or 'dataUrl'.");
            // The id must pass the screenshot-id check before it is used to build a file name.
            if (!SafeScreenshotId(id))
              throw new Exception("Invalid screenshot id.");

            // The prefix is JPEG when the URL starts with the JPEG data prefix; otherwise PNG is
            // assumed. The check below then refuses anything matching neither, such as a GIF data
            // URL.
            string prefix = dataUrl.StartsWith("data:image/jpeg;base64,",
                StringComparison.OrdinalIgnoreCase)
                ? "data:image/jpeg;base64,"
                : "data:image/png;base64,";

            if (!dataUrl.StartsWith(prefix,
                StringComparison.OrdinalIgnoreCase))
              throw new Exception("dataUrl must be a PNG or JPEG data URL.");

            string b64 = dataUrl.Substring(prefix.Length);
            // FromBase64String throws FormatException on bad input, which reaches the catch below
            // as a 400.
            byte[] raw = Convert.FromBase64String(b64);

            // The cap applies to decoded bytes: 25 × 1024 × 1024 = 26214400.
            if (raw.Length > 25 * 1024 * 1024)
              throw new Exception("Image too large.");

            // Edited images go to the same folder as all other screenshots, and the folder is
            // created if it is missing.
            string folder = UserDataStorage.ScreenshotsFolder;

            Directory.CreateDirectory(folder);

            // The UTC timestamp down to milliseconds keeps names distinct between saves, so an
            // edit does not reuse an existing file name.
            string stamp =
                DateTime.UtcNow.ToString(
                    "yyyyMMdd_HHmmss_fff");

            // Both modes write a new .jpg; overwrite only drops the _edit marker. For example, id
            // shot1 gives shot1_<stamp>.jpg with overwrite and shot1_edit_<stamp>.jpg without. The
            // original image is not deleted here.
            string newName =
                overwrite
                ? $"{id}_{stamp}.jpg"
                : $"{id}_edit_{stamp}.jpg";

            string fullPng = Path.Combine(folder, newName);

            // Decoding into a Bitmap is where non-image data fails. The full image is then written
            // as JPEG, whatever the input format was.
            using (var msImg = new MemoryStream(raw))
            using (
              var bmp = new Bitmap(msImg))
            {
              Program.SaveScreenshotJpeg(
                  bmp, fullPng);
            }

            // metadata.json maps keys to entries. A missing or unreadable file starts from an
            // empty map, and the whole map is written back below.
            string metaPath = Path.Combine(folder, "metadata.json");
            var metaData = new Dictionary<string, object>();
            if (File.Exists(metaPath))
            {
              try
              {
                var metaContent = File.ReadAllText(metaPath);
                metaData = JsonConvert.DeserializeObject<Dictionary<string, object>>(metaContent) ?? new Dictionary<string, object>();
              }
              catch { metaData = new Dictionary<string, object>(); }
            }

            string imageBase64Small;
            using (var ms = new MemoryStream(raw))
            using (var bmp = new System.Drawing.Bitmap(ms))
            {
              // The thumbnail is 300 px wide, with the height scaled to keep the aspect ratio. For
              // example, 1920×1080 gives 300 / 1920 × 1080 = 168.75, truncated to 168.
              int targetWidthSmall = 300;
              int targetHeightSmall = (int)((double)targetWidthSmall / bmp.Width * bmp.Height);
              using (var resized = new System.Drawing.Bitmap(bmp, new System.Drawing.Size(targetWidthSmall, targetHeightSmall)))
              using (var outMsSmall = new MemoryStream())
              {
                // The JPEG encoder is looked up by its format GUID and quality is set to 85. First
                // throws if no JPEG encoder is available.
                var jpgEncoder = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
                var encParams = new System.Drawing.Imaging.EncoderParameters(1);
                encParams.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 85L);

                resized.Save(outMsSmall, jpgEncoder, encParams);
                imageBase64Small = Convert.ToBase64String(outMsSmall.ToArray());
              }
            }

            object newEntry;
            // An edit of a known screenshot copies that entry through a JSON round-trip into a
            // plain dictionary and replaces only Image, so location and sim-time fields carry
            // over.
            if (metaData.TryGetValue(id, out var existingMetaObj) && existingMetaObj != null)
            {
              var existingMetaJson = JsonConvert.SerializeObject(existingMetaObj);
              var metaEntry = JsonConvert.DeserializeObject<Dictionary<string, object>>(existingMetaJson) ?? new Dictionary<string, object>();
              metaEntry["Image"] = imageBase64Small;
              newEntry = metaEntry;
            }
            else
            {
              // An id with no metadata gets an entry whose fields are all null apart from the
              // thumbnail.
              newEntry = new
              {
                Timestamp = (string)null,
                Aircraft = (string)null,
                Latitude = (double?)null,
                Longitude = (double?)null,
                Altitude = (double?)null,
                SimDay = (double?)null,
                SimYear = (double?)null,
                SimZuluTime = (double?)null,
                Image = imageBase64Small
              };
            }
            // The new entry is keyed by the new file name without its extension, for example
            // shot1_edit_<stamp>. That key is also the id returned to the client, and the original
            // entry stays in place.
            string newKey = Path.GetFileNameWithoutExtension(newName);
            metaData[newKey] = newEntry;
            // The whole map is rewritten in one call, so this file holds every screenshot's entry.
            File.WriteAllText(metaPath, JsonConvert.SerializeObject(metaData, Formatting.Indented));
            // Sharing with friends is started and not awaited; its result and errors do not affect
            // this reply.
            _ = Program.ShareNewScreenshotWithFriendsAsync(fullPng);

            // The reply returns both the file name and the metadata key, since later requests
            // refer to the edit by that key.
            var outObj = new
            {
              saved = true,
              file = newName,
              id = newKey,
              path = fullPng
            };

            var outBytes =
                Encoding.UTF8.GetBytes(
                    JsonConvert.SerializeObject(
                        outObj));

            context.Response.ContentType =
                "application/json";

            context.Response.ContentLength64 =
                outBytes.Length;

            context.Response.OutputStream.Write(
                outBytes,
                0,
                outBytes.Length);

            Console.WriteLine(
                $"Saved edited screenshot + metadata: {fullPng} -> {newKey}");
          }
          catch (Exception ex)
          {
            // Every failure here, including decode and disk errors, is answered 400. The message
            // is HTML-encoded before it is placed in the JSON string.
            context.Response.StatusCode = 400;

            var err =
                Encoding.UTF8.GetBytes(
                    "{\"saved\":false,\"error\":\"" +
                    WebUtility.HtmlEncode(ex.Message) +
                    "\"}");

            context.Response.ContentType =
                "application/json";

            context.Response.ContentLength64 =
                err.Length;

            context.Response.OutputStream.Write(
                err,
                0,
                err.Length);

            Console.WriteLine(
                $"SaveEditedScreenshot error: {ex.Message}");
          }
          return;
        }
                else if (type == RequestType.ShareScreenshot)
                {
                    try
                    {
                        var data = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonData);
                        // A missing id or payload becomes an empty string, and the share call
                        // decides how to answer it.
                        string id = data != null && data.TryGetValue("id", out var idO) ? (Convert.ToString(idO) ?? "") : "";
                        var result = await Program.ShareExistingScreenshotWithFriendsAsync(id);
                        // The status is 200 when shared and 400 otherwise. The returned error is
                        // included only on failure.
                        context.Response.StatusCode = result.shared ? 200 : 400;
                        byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
                        {
                            success = result.shared,
                            id,
                            error = result.shared ? null : result.error
                        }));
                        context.Response.ContentType = "application/json";
                        context.Response.ContentLength64 = bytes.Length;
                        await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                    }
                    catch (Exception ex)
                    {
                        context.Response.StatusCode = 400;
                        byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
                        {
                            success = false,
                            error = ex.Message
                        }));
                        context.Response.ContentType = "application/json";
                        context.Response.ContentLength64 = bytes.Length;
                        await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                    }
                    return;
                }
                else if (type == RequestType.DeleteScreenshot)
        {
          try
          {
            var data = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonData);
            if (data == null)
              throw new Exception("Invalid JSON.");

            // A missing id key gives null, and both null and blank ids are thrown as Missing
            // screenshot id.
            string id =
                data.TryGetValue("id", out var idObj)
                ? Convert.ToString(idObj)
                : null;

            if (string.IsNullOrWhiteSpace(id))
              throw new Exception("Missing screenshot id.");

            string screenshotId =
                Path.GetFileNameWithoutExtension(id);

            // The id must equal its own name without extension, which rules out extensions and
            // directory parts. For example, shot1 passes, while shot1.jpg becomes shot1 and a\b
            // becomes b, so both are refused.
            if (!string.Equals(
                    id,
                    screenshotId,
                    StringComparison.Ordinal))
            {
              throw new Exception(
                  "Invalid screenshot id.");
            }

            string folder =
                UserDataStorage.ScreenshotsFolder;

            // FindScreenshotImage looks up the image file for the id; null means no file is
            // present.
            string fullPath =
                Program.FindScreenshotImage(
                    folder,
                    screenshotId);

            string metaPath =
                Path.Combine(folder, "metadata.json");

            bool fileDeleted = false;
            bool metadataRemoved = false;

            // The loop deletes matches until the lookup returns null, so every image file found
            // for the id is removed. The cached thumbnail in .thumb-cache is checked and removed
            // on each pass.
            while (fullPath != null)
            {
              File.Delete(fullPath);

              fullPath =
                  Program.FindScreenshotImage(
                      folder,
                      screenshotId);

              string thumbPath =
                  Path.Combine(folder, ".thumb-cache", screenshotId + ".jpg");

              if (File.Exists(thumbPath))
                File.Delete(thumbPath);

              fileDeleted = true;
            }

            // The metadata entry is removed independently of the image file. A request can
            // therefore succeed with one flag true, or with neither when nothing existed.
            if (File.Exists(metaPath))
            {
              Dictionary<string, object> meta;

              // An unreadable metadata file is treated as empty, so no entry is removed and the
              // file is left as it was.
              try
              {
                meta =
                    JsonConvert.DeserializeObject<
                        Dictionary<string, object>>(
                        File.ReadAllText(metaPath))
                    ?? new Dictionary<string, object>();
              }
              catch
              {
                meta = new Dictionary<string, object>();
              }

              // metadata.json is rewritten only when an entry was actually removed.
              if (meta.Remove(screenshotId))
              {
                metadataRemoved = true;

                File.WriteAllText(
                    metaPath,
                    JsonConvert.SerializeObject(
                        meta,
                        Formatting.Indented));
              }
            }

            var result = new
            {
              success = true,
              id = screenshotId,
              fileDeleted,
              metadataRemoved
            };

            byte[] bytes =
                Encoding.UTF8.GetBytes(
                    JsonConvert.SerializeObject(result));

            context.Response.ContentType =
                "application/json";

            context.Response.ContentLength64 =
                bytes.Length;

            context.Response.OutputStream.Write(
                bytes,
                0,
                bytes.Length);

            Console.WriteLine(
                $"Deleted screenshot: {screenshotId}, fileDeleted={fileDeleted}, metadataRemoved={metadataRemoved}");

            // Friend shares are revoked without waiting, and only when something was removed. A
            // request for an unknown id still returns success with both flags false.
            if(fileDeleted || metadataRemoved)
              _ = Program.RevokeFriendScreenshotShareAsync(screenshotId);
          }
          catch (Exception ex)
          {
            context.Response.StatusCode = 400;

            var error = new
            {
              success = false,
              error = ex.Message
            };

            byte[] bytes =
                Encoding.UTF8.GetBytes(
                    JsonConvert.SerializeObject(error));

            context.Response.ContentType =
                "application/json";

            context.Response.ContentLength64 =
                bytes.Length;

            context.Response.OutputStream.Write(
                bytes,
                0,
                bytes.Length);

            Console.WriteLine(
                $"DeleteScreenshot error: {ex.Message}");
          }
          return;
        }
        else if (type == RequestType.BillingPaymentMethodPortal)
        {
          try
          {
            // Billing calls use the accessCode from the root settings as the bearer token. A blank
            // code means not signed in, and no cloud request is made.
            string accessCode = GetRootSettingString("accessCode");
            if (string.IsNullOrWhiteSpace(accessCode))
            {
              context.Response.StatusCode = 401;
              await WebServer.WriteJsonResponse(context, new
              {
                success = false,
                error = "Not signed in"
              });
              return;
            }

            // An empty body deserializes to null, so flow becomes null and then defaults to
            // manage.
            string flow = JsonConvert
              .DeserializeObject<JObject>(jsonData ?? "{}")?["flow"]?.ToString()?.Trim();
            if (string.IsNullOrWhiteSpace(flow))
              flow = "manage";

            // Only manage, cancel and resume are forwarded; anything else is answered 400
            // invalid_portal_flow.
            if (flow != "manage" && flow != "cancel" && flow != "resume")
            {
              context.Response.StatusCode = 400;
              await WebServer.WriteJsonResponse(context, new
              {
                success = false,
                error = "invalid_portal_flow"
              });
              return;
            }

            using (var client = new HostedHttpClient())
            {
              // The app name and the flow are sent as JSON. The cloud's status and body are then
              // relayed unchanged, so the client sees the billing service's own reply.
              var body = new { app = "lanroNor", flow = flow };
              var request = new HttpRequestMessage(
                HttpMethod.Post,
                "https://api2.lanronor.example/billing/create-paddle-portal.php");
              request.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", accessCode);
              request.Content = new StringContent(
                JsonConvert.SerializeObject(body),
                Encoding.UTF8,
                "application/json");

              using (var response = await client.SendAsync(request))
              {
                string text = await response.Content.ReadAsStringAsync();
                // The relayed status can be any code the cloud returns, and the body is passed on
                // as text without checking that it is JSON.
                context.Response.StatusCode = (int)response.StatusCode;
                context.Response.ContentType = "application/json";
                var bytes = Encoding.UTF8.GetBytes(text);
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(
                  bytes,
                  0,
                  bytes.Length);
                context.Response.Close();
              }
            }
          }
          catch (Exception ex)
          {
            // This branch has no separate catch for parse errors, so a malformed body arrives here
            // as a 500 carrying the parser's message.
            context.Response.StatusCode = 500;
            await WebServer.WriteJsonResponse(context, new
            {
              success = false,
              error = ex.Message
            });
          }
          return;
        }
        else if (type == RequestType.BillingRefreshApps)
        {
          try
          {
            // Refreshes the apps after a billing change. A missing sign-in surfaces as
            // UnauthorizedAccessException.
            await RefreshAppsAfterBillingEntitlementChangeAsync();
            context.Response.StatusCode = 200;
            await WebServer.WriteJsonResponse(context, new
            {
              success = true
            });
          }
          catch (UnauthorizedAccessException)
          {
            // This status tells the client to sign in again, without any detail from the
            // exception.
            context.Response.StatusCode = 401;
            await WebServer.WriteJsonResponse(context, new
            {
              success = false,
              error = "sign_in_required"
            });
          }
          catch (Exception ex)
          {
            Console.WriteLine("Billing app refresh failed: " + ex.Message);
            // Other failures give 503 with a fixed code, and only the exception message is logged.
            context.Response.StatusCode = 503;
            await WebServer.WriteJsonResponse(context, new
            {
              success = false,
              error = "app_refresh_failed"
            });
          }
          return;
        }
        else if (type == RequestType.BillingCheckout)
        {
          try
          {
            string accessCode = GetRootSettingString("accessCode");
            if (string.IsNullOrWhiteSpace(accessCode))
            {
              context.Response.StatusCode = 401;
              await WebServer.WriteJsonResponse(context, new
              {
                success = false,
                error = "Not signed in"
              });
              return;
            }

            // Checkout forwards any non-blank plan name; no local list of plans is checked. The
            // cloud's status and body are relayed as they are.
            string plan = JsonConvert
              .DeserializeObject<JObject>(jsonData ?? "{}")?["plan"]?.ToString()?.Trim();
            if (string.IsNullOrWhiteSpace(plan))
            {
              context.Response.StatusCode = 400;
              await WebServer.WriteJsonResponse(context, new
              {
                success = false,
                error = "invalid_plan"
              });
              return;
            }

            using (var client = new HostedHttpClient())
            {
              var body = new { plan = plan };
              var request = new HttpRequestMessage(
                HttpMethod.Post,
                "https://api2.lanronor.example/billing/create-paddle-transaction.php");
              request.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", accessCode);
              request.Content = new StringContent(
                JsonConvert.SerializeObject(body),
                Encoding.UTF8,
                "application/json");

              using (var response = await client.SendAsync(request))
              {
                string text = await response.Content.ReadAsStringAsync();
                context.Response.StatusCode = (int)response.StatusCode;
                context.Response.ContentType = "application/json";
                var bytes = Encoding.UTF8.GetBytes(text);
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(
                    bytes, 0, bytes.Length);
                context.Response.Close();
              }
            }
          }
          catch (JsonException)
          {
            // JsonException also covers JsonReaderException, so a malformed body is answered 400
            // invalid_json here, unlike in the portal branch.
            context.Response.StatusCode = 400;
            await WebServer.WriteJsonResponse(context, new
            {
              success = false,
              error = "invalid_json"
            });
          }
          catch (Exception ex)
          {
            context.Response.StatusCode = 500;
            await WebServer.WriteJsonResponse(context, new
            {
              success = false,
              error = ex.Message
            });
          }
          return;
        }
        else if (type == RequestType.BillingUpgradePreview)
        {
          try
          {
            string accessCode = GetRootSettingString("accessCode");
            if (string.IsNullOrWhiteSpace(accessCode))
            {
              context.Response.StatusCode = 401;
              await WebServer.WriteJsonResponse(context, new
              {
                success = false,
                error = "Not signed in"
              });
              return;
            }

            string plan = JsonConvert
              .DeserializeObject<JObject>(jsonData ?? "{}")?["plan"]?.ToString()?.Trim();
            // The upgrade preview accepts only premium_monthly and premium_annual. A missing plan
            // is null and fails this check too.
            if (plan != "premium_monthly" && plan != "premium_annual")
            {
              context.Response.StatusCode = 400;
              await WebServer.WriteJsonResponse(context, new
              {
                success = false,
                error = "invalid_plan"
              });
              return;
            }

            using (var client = new HostedHttpClient())
            {
              var body = new { plan = plan };
              var request = new HttpRequestMessage(
                HttpMethod.Post,
                "https://api2.lanronor.example/billing/preview-paddle-upgrade.php");
              request.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", accessCode);
              request.Content = new StringContent(
                JsonConvert.SerializeObject(body),
                Encoding.UTF8,
                "application/json");

              // As in checkout, the cloud's reply is relayed with its own status and body.
              using (var response = await client.SendAsync(request))
              {
                string text = await response.Content.ReadAsStringAsync();
                context.Response.StatusCode = (int)response.StatusCode;
                context.Response.ContentType = "application/json";
                var bytes = Encoding.UTF8.GetBytes(text);
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(
                    bytes, 0, bytes.Length);
                context.Response.Close();
              }
            }
          }
          catch (JsonException)
          {
            context.Response.StatusCode = 400;
            await WebServer.WriteJsonResponse(context, new
            {
              success = false,
              error = "invalid_json"
            });
          }
          catch (Exception ex)
          {
            context.Response.StatusCode = 500;
            await WebServer.WriteJsonResponse(context, new
            {
              success = false,
              error = ex.Message
            });
          }
          return;
        }
        else if (type == RequestType.ManualRename)
        {
          try
          {
            // Rename reads relativePath, itemType and newName. A body that deserializes to null is
            // answered with a plain-text 400.
            var request = Newtonsoft.Json.JsonConvert.DeserializeObject<ManualRenameRequest>(jsonData);
            if (request == null)
            {
              context.Response.StatusCode = 400;
              byte[] bytes = Encoding.UTF8.GetBytes("Invalid rename payload.");
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
              return;
            }

            string manualsRoot = UserDataStorage.ManualsFolder;
            Directory.CreateDirectory(manualsRoot);
            // Paths arrive from the client with forward slashes and are converted to the platform
            // separator before being combined.
            string relativePath = (request.relativePath ?? "")
                .Replace("/", Path.DirectorySeparatorChar.ToString())
                .Trim();

            string itemType = (request.itemType ?? "").Trim().ToLowerInvariant();
            string newName = (request.newName ?? "").Trim();

            // A blank path or a blank new name is refused before anything is resolved on disk.
            if (string.IsNullOrWhiteSpace(relativePath) || string.IsNullOrWhiteSpace(newName))
            {
              context.Response.StatusCode = 400;
              byte[] bytes = Encoding.UTF8.GetBytes("Missing path or new name.");
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
              return;
            }

            // newName must be a single file name. Any invalid file-name character, which on
            // Windows includes both slashes, or the names . and .. are refused, so a rename cannot
            // move the item into another folder.
            if (newName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || newName == "." || newName == "..")
            {
              context.Response.StatusCode = 400;
              byte[] bytes = Encoding.UTF8.GetBytes("Invalid new name.");
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
              return;
            }

            // The full path is resolved, which collapses any .. segments. It must then be the
            // resolved manuals root or lie under it (a sibling such as ManualsX is outside), and
            // paths outside get 403.
            string fullPath = Path.GetFullPath(Path.Combine(manualsRoot, relativePath));
            string rootFull = Path.GetFullPath(manualsRoot);

            if (!Program.IsSameOrChildPath(fullPath, rootFull))
            {
              context.Response.StatusCode = 403;
              byte[] bytes = Encoding.UTF8.GetBytes("Forbidden path.");
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
              return;
            }

            // The requested itemType, not the item found on disk, decides which branch runs. A
            // folder sent with type pdf is therefore answered 404 File not found.
            if (itemType == "folder")
            {
              if (!Directory.Exists(fullPath))
              {
                context.Response.StatusCode = 404;
                byte[] bytes = Encoding.UTF8.GetBytes("Folder not found.");
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                return;
              }

              // A folder is renamed within its parent. A parent of null, meaning a drive root, is
              // refused.
              string parent = Directory.GetParent(fullPath)?.FullName;
              if (string.IsNullOrWhiteSpace(parent))
              {
                context.Response.StatusCode = 400;
                byte[] bytes = Encoding.UTF8.GetBytes("Cannot rename root folder.");
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                return;
              }

              // Any existing file or folder with the target name gives 409; nothing is
              // overwritten.
              string target = Path.Combine(parent, newName);
              if (Directory.Exists(target) || File.Exists(target))
              {
                context.Response.StatusCode = 409;
                byte[] bytes = Encoding.UTF8.GetBytes("An item with that name already exists.");
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                return;
              }

              Directory.Move(fullPath, target);
            }
            else if (itemType == "pdf" || itemType == "html")
            {
              if (!File.Exists(fullPath))
              {
                context.Response.StatusCode = 404;
                byte[] bytes = Encoding.UTF8.GetBytes("File not found.");
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                return;
              }

              // A new name without an extension keeps the old one: Manual.pdf renamed to Guide
              // becomes Guide.pdf. An explicit extension must map to the same type as itemType, so
              // Guide.html for a pdf item is refused.
              string oldExt = Path.GetExtension(fullPath);
              if (string.IsNullOrWhiteSpace(Path.GetExtension(newName)))
              {
                newName += oldExt;
              }
              else if (GetManualDocumentType(newName) != itemType)
              {
                context.Response.StatusCode = 400;
                byte[] bytes = Encoding.UTF8.GetBytes("The file extension must match the document type.");
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                return;
              }

              // The file stays in its own folder; only its name changes.
              string parent = Path.GetDirectoryName(fullPath);
              if (string.IsNullOrWhiteSpace(parent))
              {
                context.Response.StatusCode = 400;
                byte[] bytes = Encoding.UTF8.GetBytes("Invalid file path.");
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                return;
              }

              string target = Path.Combine(parent, newName);
              if (Directory.Exists(target) || File.Exists(target))
              {
                context.Response.StatusCode = 409;
                byte[] bytes = Encoding.UTF8.GetBytes("An item with that name already exists.");
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                return;
              }

              File.Move(fullPath, target);
            }
            else
            {
              // Any itemType other than folder, pdf or html is refused after the path checks,
              // before anything changes on disk.
              context.Response.StatusCode = 400;
              byte[] bytes = Encoding.UTF8.GetBytes("Invalid item type.");
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
              return;
            }

            byte[] okBytes = Encoding.UTF8.GetBytes("{\"ok\":true}");
            context.Response.StatusCode = 200;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = okBytes.Length;
            context.Response.OutputStream.Write(okBytes, 0, okBytes.Length);
            return;
          }
          catch (Exception ex)
          {
            // I/O errors during the move, such as a locked file, give a plain-text 500 with the
            // message.
            context.Response.StatusCode = 500;
            byte[] bytes = Encoding.UTF8.GetBytes("Rename failed: " + ex.Message);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            return;
          }
        }
        else if (type == RequestType.ManualDelete)
        {
          try
          {
            // Delete reads relativePath and itemType, with the same separator conversion and root
            // check as rename.
            var request = Newtonsoft.Json.JsonConvert.DeserializeObject<ManualDeleteRequest>(jsonData);
            if (request == null)
            {
              context.Response.StatusCode = 400;
              byte[] bytes = Encoding.UTF8.GetBytes("Invalid delete payload.");
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
              return;
            }

            string manualsRoot = UserDataStorage.ManualsFolder;
            Directory.CreateDirectory(manualsRoot);

            string relativePath = (request.relativePath ?? "")
                .Replace("/", Path.DirectorySeparatorChar.ToString())
                .Trim();

            string itemType = (request.itemType ?? "").Trim().ToLowerInvariant();

            if (string.IsNullOrWhiteSpace(relativePath))
            {
              context.Response.StatusCode = 400;
              byte[] bytes = Encoding.UTF8.GetBytes("Missing item path.");
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
              return;
            }

            string fullPath = Path.GetFullPath(Path.Combine(manualsRoot, relativePath));
            string rootFull = Path.GetFullPath(manualsRoot);

            // A resolved path outside the manuals root is answered 403 before any existence check.
            if (!Program.IsSameOrChildPath(fullPath, rootFull))
            {
              context.Response.StatusCode = 403;
              byte[] bytes = Encoding.UTF8.GetBytes("Forbidden path.");
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
              return;
            }

            // Deleting the manuals root itself is refused even though it passes the prefix check,
            // so a relative path of . cannot delete every manual.
            if (string.Equals(fullPath, rootFull, StringComparison.OrdinalIgnoreCase))
            {
              context.Response.StatusCode = 400;
              byte[] bytes = Encoding.UTF8.GetBytes("Cannot delete the manuals root.");
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
              return;
            }

            if (itemType == "folder")
            {
              if (!Directory.Exists(fullPath))
              {
                context.Response.StatusCode = 404;
                byte[] bytes = Encoding.UTF8.GetBytes("Folder not found.");
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                return;
              }

              // Folder deletion is recursive and removes every manual inside.
              Directory.Delete(fullPath, true);
            }
            else if (itemType == "pdf" || itemType == "html")
            {
              if (!File.Exists(fullPath))
              {
                context.Response.StatusCode = 404;
                byte[] bytes = Encoding.UTF8.GetBytes("File not found.");
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                return;
              }

              // Only pdf and html items reach this delete, but the file's actual extension is not
              // compared with itemType here.
              File.Delete(fullPath);
            }
            else
            {
              context.Response.StatusCode = 400;
              byte[] bytes = Encoding.UTF8.GetBytes("Invalid item type.");
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
              return;
            }

            byte[] okBytes = Encoding.UTF8.GetBytes("{\"ok\":true}");
            context.Response.StatusCode = 200;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = okBytes.Length;
            context.Response.OutputStream.Write(okBytes, 0, okBytes.Length);
            return;
          }
          catch (Exception ex)
          {
            context.Response.StatusCode = 500;
            byte[] bytes = Encoding.UTF8.GetBytes("Delete failed: " + ex.Message);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            return;
          }
        }
        else if (type == RequestType.ManualUpload)
        {
          try
          {
            // Upload reads folderPath, fileName and fileBase64 from one JSON body, so the whole
            // document travels as base64 text.
            var request = Newtonsoft.Json.JsonConvert.DeserializeObject<ManualUploadRequest>(jsonData);
            if (request == null)
            {
              context.Response.StatusCode = 400;
              byte[] bytes = Encoding.UTF8.GetBytes("Invalid upload payload.");
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
              return;
            }

            string manualsRoot = UserDataStorage.ManualsFolder;
            Directory.CreateDirectory(manualsRoot);

            // An empty folderPath means the manuals root itself.
            string rel = (request.folderPath ?? "").Replace("/", Path.DirectorySeparatorChar.ToString()).Trim();
            string destFolder = Path.GetFullPath(Path.Combine(manualsRoot, rel));
            string rootFull = Path.GetFullPath(manualsRoot);

            if (!Program.IsSameOrChildPath(destFolder, rootFull))
            {
              context.Response.StatusCode = 403;
              byte[] bytes = Encoding.UTF8.GetBytes("Forbidden destination folder.");
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
              return;
            }

            // The destination folder is created on demand, at any depth below the root, once the
            // prefix check has passed.
            Directory.CreateDirectory(destFolder);

            // Only the last name component is kept, so a client path such as docs/Guide.pdf is
            // saved as Guide.pdf in the destination.
            string fileName = Path.GetFileName(request.fileName ?? "");
            if (string.IsNullOrWhiteSpace(fileName))
            {
              context.Response.StatusCode = 400;
              byte[] bytes = Encoding.UTF8.GetBytes("Missing file name.");
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
              return;
            }

            // GetManualDocumentType returns null for anything other than the supported manual
            // types. That refuses the upload before the data is decoded.
            string uploadType = GetManualDocumentType(fileName);
            if (uploadType == null)
            {
              context.Response.StatusCode = 400;
              byte[] bytes = Encoding.UTF8.GetBytes("Only PDF and HTML files are allowed.");
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
              return;
            }

            // Missing data is checked separately from invalid data, so each case gets its own
            // message.
            if (string.IsNullOrWhiteSpace(request.fileBase64))
            {
              context.Response.StatusCode = 400;
              byte[] bytes = Encoding.UTF8.GetBytes("Missing file data.");
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
              return;
            }

            byte[] fileBytes;
            // A base64 decoding failure is answered 400 Invalid file data, rather than reaching
            // the 500 handler.
            try
            {
              fileBytes = Convert.FromBase64String(request.fileBase64);
            }
            catch
            {
              context.Response.StatusCode = 400;
              byte[] bytes = Encoding.UTF8.GetBytes("Invalid file data.");
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
              return;
            }

            // Data that decodes to zero bytes, for example from whitespace-only input, is refused.
            if (fileBytes.Length == 0)
            {
              context.Response.StatusCode = 400;
              byte[] bytes = Encoding.UTF8.GetBytes("The uploaded document is empty.");
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
              return;
            }

            // HTML uploads get no content check; only PDFs must begin with the bytes %PDF.
            if (uploadType == "pdf")
            {
              // Basic PDF signature check
              if (fileBytes.Length < 4 ||
                  fileBytes[0] != '%' || fileBytes[1] != 'P' || fileBytes[2] != 'D' || fileBytes[3] != 'F')
              {
                context.Response.StatusCode = 400;
                byte[] bytes = Encoding.UTF8.GetBytes("Uploaded file is not a valid PDF.");
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                return;
              }
            }

            string fullPath = Path.Combine(destFolder, fileName);

            // A name collision never overwrites; numbered suffixes are tried from 2 upwards. For
            // example, if Guide.pdf exists the file is saved as Guide (2).pdf, and if that also
            // exists, as Guide (3).pdf.
            if (File.Exists(fullPath))
            {
              string baseName = Path.GetFileNameWithoutExtension(fileName);
              string ext = Path.GetExtension(fileName);
              int i = 2;
              do
              {
                fullPath = Path.Combine(destFolder, $"{baseName} ({i}){ext}");
                i++;
              } while (File.Exists(fullPath));
            }

            // The write is the only awaited disk operation in this branch; the earlier checks all
            // run synchronously.
            await File.WriteAllBytesAsync(fullPath, fileBytes);

            // savedPath is relative to the manuals root and uses forward slashes, the same form
            // the client sends paths in. It reflects any suffix added above.
            var response = new ManualUploadResponse
            {
              ok = true,
              message = "Manual uploaded successfully.",
              savedPath = Path.GetRelativePath(manualsRoot, fullPath).Replace("\\", "/")
            };

            byte[] okBytes = Encoding.UTF8.GetBytes(
                Newtonsoft.Json.JsonConvert.SerializeObject(response));

            context.Response.StatusCode = 200;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = okBytes.Length;
            context.Response.OutputStream.Write(okBytes, 0, okBytes.Length);
            return;
          }
          catch (Exception ex)
          {
            // A failure after the checks, such as a disk error during the write, gives a
            // plain-text 500 with the message.
            context.Response.StatusCode = 500;
            byte[] bytes = Encoding.UTF8.GetBytes("Manual upload failed: " + ex.Message);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            return;
          }
        }
        else if (type == RequestType.ManualCreateFolder)
        {
          try
          {
            // Folder creation reads parentFolderPath and folderName, and a null payload gives 400.
            var request = Newtonsoft.Json.JsonConvert.DeserializeObject<ManualCreateFolderRequest>(jsonData);
            if (request == null)
            {
              context.Response.StatusCode = 400;
              byte[] bytes = Encoding.UTF8.GetBytes("Invalid folder payload.");
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
              return;
            }

            string manualsRoot = UserDataStorage.ManualsFolder;
            Directory.CreateDirectory(manualsRoot);

            string relParent = (request.parentFolderPath ?? "")
                .Replace("/", Path.DirectorySeparatorChar.ToString())
                .Trim();

            string parentFull = Path.GetFullPath(Path.Combine(manualsRoot, relParent));
            string rootFull = Path.GetFullPath(manualsRoot);

            if (!Program.IsSameOrChildPath(parentFull, rootFull))
            {
              context.Response.StatusCode = 403;
              byte[] bytes = Encoding.UTF8.GetBytes("Forbidden destination folder.");
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
              return;
            }

            // Unlike upload, folder creation requires the parent to exist already; only the one
            // new folder is created.
            if (!Directory.Exists(parentFull))
            {
              context.Response.StatusCode = 404;
              byte[] bytes = Encoding.UTF8.GetBytes("Parent folder does not exist.");
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
              return;
            }

            // The name is trimmed before validation, so surrounding spaces never become part of
            // the folder name.
            string folderName = (request.folderName ?? "").Trim();

            if (string.IsNullOrWhiteSpace(folderName))
            {
              context.Response.StatusCode = 400;
              byte[] bytes = Encoding.UTF8.GetBytes("Folder name is required.");
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
              return;
            }

            if (folderName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
              context.Response.StatusCode = 400;
              byte[] bytes = Encoding.UTF8.GetBytes("Folder name contains invalid characters.");
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
              return;
            }

            // The names . and .. contain no invalid characters, so they are refused separately
            // here.
            if (folderName == "." || folderName == "..")
            {
              context.Response.StatusCode = 400;
              byte[] bytes = Encoding.UTF8.GetBytes("Invalid folder name.");
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
              return;
            }

            // The combined path is resolved and checked against the root again, after the name
            // checks.
            string newFolderFull = Path.GetFullPath(Path.Combine(parentFull, folderName));

            if (!Program.IsSameOrChildPath(newFolderFull, rootFull))
            {
              context.Response.StatusCode = 403;
              byte[] bytes = Encoding.UTF8.GetBytes("Forbidden folder path.");
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
              return;
            }

            // An existing folder gives 409. The check does not look for a file with the same name.
            if (Directory.Exists(newFolderFull))
            {
              context.Response.StatusCode = 409;
              byte[] bytes = Encoding.UTF8.GetBytes("A folder with that name already exists.");
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
              return;
            }

            Directory.CreateDirectory(newFolderFull);

            var response = new ManualCreateFolderResponse
            {
              ok = true,
              message = "Folder created successfully.",
              createdPath = Path.GetRelativePath(manualsRoot, newFolderFull).Replace("\\", "/")
            };

            byte[] okBytes = Encoding.UTF8.GetBytes(
                Newtonsoft.Json.JsonConvert.SerializeObject(response));

            context.Response.StatusCode = 200;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = okBytes.Length;
            context.Response.OutputStream.Write(okBytes, 0, okBytes.Length);
            return;
          }
          catch (Exception ex)
          {
            context.Response.StatusCode = 500;
            byte[] bytes = Encoding.UTF8.GetBytes("Folder creation failed: " + ex.Message);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            return;
          }
        }
        else if (type == RequestType.ManualMove)
        {
          try
          {
            // Move reads relativePath, targetFolderPath and itemType. An empty target path means
            // the manuals root.
            var r = Newtonsoft.Json.JsonConvert.DeserializeObject<ManualMoveRequest>(jsonData);
            if (r == null)
            {
              context.Response.StatusCode = 400;
              context.Response.OutputStream.Write(Encoding.UTF8.GetBytes("Invalid move payload."));
              return;
            }

            string manualsRoot = UserDataStorage.ManualsFolder;
            Directory.CreateDirectory(manualsRoot);

            string relativePath = (r.relativePath ?? "").Replace("/", Path.DirectorySeparatorChar.ToString()).Trim();
            string targetFolderPath = (r.targetFolderPath ?? "").Replace("/", Path.DirectorySeparatorChar.ToString()).Trim();
            string itemType = (r.itemType ?? "").Trim().ToLowerInvariant();

            // Only pdf and html documents can be moved; folders are refused here together with any
            // other type.
            if (string.IsNullOrWhiteSpace(relativePath) ||
                (itemType != "pdf" && itemType != "html"))
            {
              context.Response.StatusCode = 400;
              context.Response.OutputStream.Write(Encoding.UTF8.GetBytes("Missing source path or invalid document type."));
              return;
            }

            // The source and the target are both resolved and must both lie under the root, or the
            // request gets 403.
            string fullSourcePath = Path.GetFullPath(Path.Combine(manualsRoot, relativePath));
            string fullTargetFolderPath = Path.GetFullPath(Path.Combine(manualsRoot, targetFolderPath));
            string rootFull = Path.GetFullPath(manualsRoot);

            if (!Program.IsSameOrChildPath(fullSourcePath, rootFull) ||
                !Program.IsSameOrChildPath(fullTargetFolderPath, rootFull))
            {
              context.Response.StatusCode = 403;
              context.Response.OutputStream.Write(Encoding.UTF8.GetBytes("Forbidden path."));
              return;
            }

            if (!File.Exists(fullSourcePath))
            {
              context.Response.StatusCode = 404;
              context.Response.OutputStream.Write(Encoding.UTF8.GetBytes("File not found."));
              return;
            }

            // Unlike rename, the type is checked against the source file's real extension, so a
            // mismatched itemType is refused.
            if (GetManualDocumentType(fullSourcePath) != itemType)
            {
              context.Response.StatusCode = 400;
              context.Response.OutputStream.Write(Encoding.UTF8.GetBytes("The source file does not match the document type."));
              return;
            }

            // The target folder must already exist; move never creates folders.
            if (!Directory.Exists(fullTargetFolderPath))
            {
              context.Response.StatusCode = 404;
              context.Response.OutputStream.Write(Encoding.UTF8.GetBytes("Target folder not found."));
              return;
            }

            string fileName = Path.GetFileName(fullSourcePath);
            // The file keeps its name in the target folder, and an existing file there gives 409
            // rather than being replaced.
            string destFile = Path.Combine(fullTargetFolderPath, fileName);

            if (File.Exists(destFile))
            {
              context.Response.StatusCode = 409;
              context.Response.OutputStream.Write(Encoding.UTF8.GetBytes("File already exists in target."));
              return;
            }

            // A successful move sets no status explicitly, so the default status applies.
            File.Move(fullSourcePath, destFile);

            byte[] okBytes = Encoding.UTF8.GetBytes("{\"ok\":true}");
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = okBytes.Length;
            context.Response.OutputStream.Write(okBytes, 0, okBytes.Length);
          }
          catch (Exception ex)
          {
            context.Response.StatusCode = 500;
            context.Response.OutputStream.Write(Encoding.UTF8.GetBytes("Move failed: " + ex.Message));
          }
          return;
        }
        else if (type == RequestType.GsxSetPax)
        {
          try
          {
            // The count is accepted as a bare integer body or as an object with count, so 120 and
            // {"count":120} both give 120. A non-integer value in the object throws during
            // deserialization and is answered 500.
            if (!int.TryParse(jsonData.Trim(), out int requestedCount))
            {
              var body = JsonConvert.DeserializeObject<Dictionary<string, int>>(jsonData);

              if (body == null || !body.TryGetValue("count", out requestedCount))
              {
                context.Response.StatusCode = 400;
                await WebServer.WriteJsonResponse(context, new
                {
                  Success = false,
                  Error = "Missing or invalid passenger count."
                });

                Console.WriteLine(
                    "[GSX] /gsx/setpax: missing or invalid passenger count");
                return;
              }
            }

            // Negative counts are clamped to 0, so -3 stores 0. There is no upper limit here.
            if (requestedCount < 0)
              requestedCount = 0;

            // The count is handed to Program, which applies it to the simulator.
            Program.SetGsxPassengerCount(requestedCount);

            // The reply echoes the stored count and a fixed simulator variable name.
            await WebServer.WriteJsonResponse(context, new
            {
              Success = true,
              PassengerCount = requestedCount,
              LVar = "L:FSDT_GSX_NUMPASSENGERS"
            });

            Console.WriteLine(
                $"[GSX] Passenger count set to {requestedCount}");
          }
          catch (Exception ex)
          {
            context.Response.StatusCode = 500;

            await WebServer.WriteJsonResponse(context, new
            {
              Success = false,
              Error = ex.Message
            });

            Console.WriteLine(
                $"[GSX] /gsx/setpax error: {ex.Message}");
          }
          return;
        }
        else if (type == RequestType.CommitOnboardingApps)
        {
          try
          {
            // Commits the onboarding app choices and returns the committed list.
            string[] apps = await WebServer.CommitOnboardingAppsAsync(true);
            await WebServer.WriteJsonResponse(context, new { committed = apps });
          }
          catch (Exception ex)
          {
            Console.WriteLine("Onboarding app save pending: " + ex.GetType().Name);
            // On failure the reply is 503 with a fixed code, and only the exception type name is
            // logged.
            WebServer.WriteJson(context, 503, new
            {
              error = "onboarding_apps_save_pending"
            });
          }
          return;
        }
        else if (type == RequestType.InstallApp || type == RequestType.InstallOnboardingApp)
        {
          try
          {
            // The required fields are read straight into the new job's folderName and repoId
            // through out arguments. The job starts only after every check has passed.
            WebServer.AppInstallJob install = new WebServer.AppInstallJob();
            Dictionary<string, string> source = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonData);
            if (source == null || !source.TryGetValue("folderName", out install.folderName) || string.IsNullOrWhiteSpace(install.folderName) || !source.TryGetValue("repoId", out install.repoId) || string.IsNullOrWhiteSpace(install.repoId))
            {
              context.Response.StatusCode = 400;
              byte[] bytes = Encoding.UTF8.GetBytes("Missing or invalid folderName or repoId");
              context.Response.ContentType = "text/plain";
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
              return;
            }
                        // Premium gate: if either the folder name or the repo id matches the
                        // premium app, both must match and access must be verified. For example,
                        // folderName routemanual with any other repo id is refused with 403.
                        if (install.folderName.Equals("routemanual", StringComparison.OrdinalIgnoreCase) ||
                            install.repoId.Equals("WGE2Y4D", StringComparison.OrdinalIgnoreCase))
                        {
                            // Short-circuit order means the remote access check runs only when
                            // both names match.
                            bool accessDenied =
                                !install.folderName.Equals("routemanual", StringComparison.OrdinalIgnoreCase) ||
                                !install.repoId.Equals("WGE2Y4D", StringComparison.OrdinalIgnoreCase) ||
                                !await HasVerifiedRouteManualAccessAsync();
                            if (accessDenied)
                            {
                                WebServer.WriteJson(context, 403, new
                                {
                                    success = false,
                                    error = "premium_apps_required"
                                });
                                return;
                            }
                        }
                        // The retired lite app is refused with 410 whichever of its two names is
                        // sent.
                        if (install.repoId.Equals("RMLITE", StringComparison.OrdinalIgnoreCase) ||
                            install.folderName.Equals("routemanuallite", StringComparison.OrdinalIgnoreCase))
                        {
                            WebServer.WriteJson(context, 410, new
                            {
                                success = false,
                                error = "routemanual_lite_retired"
                            });
                            return;
                        }
                        // Only onboarding installs carry the onboarding journal; regular installs
                        // leave it null.
                        OnboardingAppJournal _onboarding = type == RequestType.InstallOnboardingApp
                            ? await GetOnboardingAppJournalAsync()
                            : null;
                        install.onboarding = _onboarding;
                        // The install slot is claimed under _appInstallLock. A second request
                        // while an install is active gets 409, and the progress fields are reset
                        // in the same locked step.
                        lock (WebServer._appInstallLock)
            {
              if (WebServer._appInstallActive)
              {
                context.Response.StatusCode = 409;
                byte[] bytes = Encoding.UTF8.GetBytes("Another install is already in progress");
                context.Response.ContentType = "text/plain";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                return;
              }
              // The flag is set while the lock is held and before the job starts, so the slot
              // counts as taken even if RunAsync has not begun.
              WebServer._appInstallActive = true;
              WebServer._appInstallFolderName = install.folderName;
              WebServer._appInstallRepoId = install.repoId;
              WebServer._appInstallPercent = 0;
              WebServer._appInstallStage = "Starting";
              WebServer._appInstallSucceeded = false;
              WebServer._appInstallError = null;
              WebServer._lastInstalledBinBytes = null;
              WebServer._appInstallPremiumFallback = false;
            }
                        // RunAsync runs in the background without being awaited. The client gets
                        // 202 with started true, and progress lives in the shared install fields
                        // set above.
                        _ = Task.Run(install.RunAsync);
                        var bsr = Encoding.UTF8.GetBytes("{\"started\":true}");
                        context.Response.StatusCode = 202;
                        context.Response.ContentType = "application/json";
                        context.Response.ContentLength64 = bsr.Length;
                        context.Response.OutputStream.Write(bsr, 0, bsr.Length);
                    }
                    catch (Exception ex)
          {
            context.Response.StatusCode = 500;
            byte[] bytes = Encoding.UTF8.GetBytes("Install failed to start: " + ex.Message);
            context.Response.ContentType = "text/plain";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
          }
          return;
        }
                else if (type == RequestType.RetireRouteManualLite)
                {
                    // A social access token must be present before anything is deleted; without
                    // one the reply is 401 login_required.
                    if (!TryGetSocialAccessToken(out string accessToken))
                    {
                        WriteJson(context, 401, new
                        {
                            success = false,
                            error = "login_required"
                        });
                        return;
                    }

                    try
                    {
                        // Both the installed lite app under the web root and the backup folder
                        // next to the program are deleted recursively. removed reports whether
                        // either of them existed.
                        string programRoot = AppDomain.CurrentDomain.BaseDirectory;
                        string liteRoot = Path.Combine(programRoot, WebRootFolder, "routemanuallite");
                        string retiredRoot = Path.Combine(programRoot, "lanroNorRetiredAppBackups");
                        bool removedAnything = false;

                        if (Directory.Exists(liteRoot))
                        {
                            Directory.Delete(liteRoot, true);
                            removedAnything = true;
                            InvalidateAppBinCache("routemanuallite");
                        }

                        if (Directory.Exists(retiredRoot))
                        {
                            Directory.Delete(retiredRoot, true);
                            removedAnything = true;
                        }

                        // The cloud uninstall record is posted even when nothing was on disk, so
                        // repeating the request still updates the account.
                        await PostCloudUninstallRecordAndRefreshAppsAsync("RMLITE");
                        WriteJson(context, 200, new
                        {
                            success = true,
                            removed = removedAnything,
                            migrated = false,
                            dataBackup = ""
                        });
                    }
                    catch (Exception ex)
                    {
                        // Any failure in the deletes or the cloud call is answered 503
                        // migration_retry_required, with the message logged only.
                        Console.WriteLine("[RouteManual Lite retirement] Retry required: " + ex.Message);
                        WriteJson(context, 503, new
                        {
                            success = false,
                            error = "migration_retry_required"
                        });
                    }
                    return;
                }
                else if (type == RequestType.Username)
        {
          try
          {
            var body = JObject.Parse(jsonData);
            string updated = body["username"]?.ToString()?.Trim() ?? "";
            // Usernames are trimmed, then must be 3 to 64 characters of letters, digits, dots,
            // underscores and hyphens. For example, ab is too short and "pilot one" contains a
            // space, so both get 400, while pilot.one passes.
            if (updated.Length < 3 || updated.Length > 64 || !Regex.IsMatch(updated, "^[a-zA-Z0-9_.-]+$"))
            {
              context.Response.StatusCode = 400;
              await WebServer.WriteJsonResponse(context, new
              {
                success = false,
                error = "invalid_username",
                message = "Username must be between 3 and 64 characters and can only contain letters, numbers, dots, hyphens and underscores."
              });
            }
            else if (!TryGetSocialAccessToken(out string accessToken))
            {
              context.Response.StatusCode = 401;
              await WebServer.WriteJsonResponse(context, new
              {
                success = false,
                error = "signed_in_user_unavailable"
              });
            }
            else
            {
              // The change is sent as a form post with bearer authentication and the local Origin
              // header.
              using (HostedHttpClient client = new HostedHttpClient())
              {
                using (FormUrlEncodedContent content = new FormUrlEncodedContent(new KeyValuePair<string, string>[1]
                {
                  new KeyValuePair<string, string>("username", updated)
                }))
                {
                  using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "https://api2.lanronor.example/user/updateUsername.php"))
                  {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                    request.Headers.TryAddWithoutValidation("Origin", Program.ConnectorLocalOrigin);
                    request.Headers.TryAddWithoutValidation("Accept", "application/json");
                    request.Content = (HttpContent)content;
                    using (HttpResponseMessage response = await client.SendAsync(request))
                    {
                      // The reply is parsed leniently; a non-JSON body leaves jobject null instead
                      // of throwing.
                      string str = await response.Content.ReadAsStringAsync();
                      JObject jobject = null;
                      try
                      {
                        jobject = JObject.Parse(str);
                      }
                      catch (JsonReaderException) { }
                      // Success needs all three: a 2xx status, a JSON body and success true. The
                      // cloud's error and message are passed through when present.
                      if (!response.IsSuccessStatusCode || jobject == null || !(jobject["success"]?.Value<bool?>() ?? false))
                      {
                        // A 2xx reply without that confirmation becomes 502, while a non-2xx
                        // status is mirrored unchanged.
                        context.Response.StatusCode = (int)(response.IsSuccessStatusCode ? HttpStatusCode.BadGateway : response.StatusCode);
                        await WebServer.WriteJsonResponse(context, new
                        {
                          success = false,
                          error = (jobject?["error"]?.ToString() ?? "username_update_rejected"),
                          message = (jobject?["message"]?.ToString() ?? "The username could not be updated.")
                        });
                      }
                      else
                      {
                        // The reply carries the username the cloud returns, falling back to the
                        // requested one.
                        string message = jobject?["username"]?.ToString()?.Trim() ?? updated;
                        context.Response.StatusCode = 200;
                        await WebServer.WriteJsonResponse(context, new
                        {
                          success = true,
                          username = message
                        });
                      }
                    }
                  }
                }
              }
            }
          }
          catch (JsonReaderException)
          {
            // Only a parse error from the request body reaches this catch, since the cloud reply's
            // parse error is caught above.
            context.Response.StatusCode = 400;
            await WebServer.WriteJsonResponse(context, new
            {
              success = false,
              error = "invalid_json"
            });
          }
          catch (HttpRequestException ex)
          {
            // Network failures give 503 username_service_unavailable.
            Console.WriteLine("Username update failed: " + ex.Message);
            context.Response.StatusCode = 503;
            await WebServer.WriteJsonResponse(context, new
            {
              success = false,
              error = "username_service_unavailable"
            });
          }
          catch (Exception ex)
          {
            // Anything else gives 500, and only the exception type is logged.
            Console.WriteLine("Username update failed: " + ex.GetType().Name);
            context.Response.StatusCode = 500;
            await WebServer.WriteJsonResponse(context, new
            {
              success = false,
              error = "username_update_failed"
            });
          }
          return;
        }
        else if (type == RequestType.UninstallApp)
        {
          try
          {
            // Both folderName and repoId are required. The folder name locates the files, and the
            // repo id is sent in the cloud uninstall record.
            Dictionary<string, string> source = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonData);
            if (source == null || !source.TryGetValue("folderName", out string Input1) || string.IsNullOrWhiteSpace(Input1) || !source.TryGetValue("repoId", out string Input2) || string.IsNullOrWhiteSpace(Input2))
            {
              context.Response.StatusCode = 400;
              byte[] bytes = Encoding.UTF8.GetBytes("Missing or invalid folderName or repoId");
              context.Response.ContentType = "text/plain";
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            else if (!TryGetSocialAccessToken(out string accessToken))
            {
              context.Response.StatusCode = 401;
              byte[] bytes = Encoding.UTF8.GetBytes("No authenticated lanroNor access token is available");
              context.Response.ContentType = "text/plain";
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            else
            {
              // The folder is resolved under the web root and its path relative to that root is
              // examined.
              string appsRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WebRootFolder));
              string path = Path.GetFullPath(Path.Combine(appsRoot, Input1));
              string relativeToApps = Path.GetRelativePath(appsRoot, path);
              // The relative path is refused when it is ., when it is .., when it starts with ..
              // and a separator, or when it is rooted. For example, myapp passes, while ..\other
              // resolves to ..\other and is refused.
              if (relativeToApps == "." ||
                  relativeToApps == ".." ||
                  relativeToApps.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
                  relativeToApps.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal) ||
                  Path.IsPathRooted(relativeToApps))
              {
                context.Response.StatusCode = 400;
                byte[] invalidBytes = Encoding.UTF8.GetBytes("Missing or invalid folderName or repoId");
                context.Response.ContentType = "text/plain";
                context.Response.OutputStream.Write(invalidBytes, 0, invalidBytes.Length);
                return;
              }
              // A missing folder is not an error; the steps after this one still run.
              if (Directory.Exists(path))
                Directory.Delete(path, true);
              // The cached app bytes are invalidated by folder name, so they are not used for the
              // removed app.
              InvalidateAppBinCache(Input1);
              // The cloud record is posted and the app list refreshed before the reply; if this
              // throws, the reply is a plain-text 500.
              await PostCloudUninstallRecordAndRefreshAppsAsync(Input2);
              context.Response.StatusCode = 200;
              byte[] bytes = Encoding.UTF8.GetBytes("{\"uninstalled\":true}");
              context.Response.ContentType = "application/json";
              context.Response.ContentLength64 = bytes.Length;
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
          }
          catch (Exception ex)
          {
            context.Response.StatusCode = 500;
            byte[] bytes = Encoding.UTF8.GetBytes("Uninstall failed: " + ex.Message);
            context.Response.ContentType = "text/plain";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
          }
          return;
        }
        else if (type == RequestType.ReorderApp)
        {
          try
          {
            // appOrder may be any non-null JSON value.
            Dictionary<string, object> source = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonData);
            if (source == null || !source.TryGetValue("appOrder", out object val) || val == null)
            {
              context.Response.StatusCode = 400;
              byte[] bytes = Encoding.UTF8.GetBytes("Missing or invalid appOrder");
              context.Response.ContentType = "text/plain";
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            else if (!TryGetSocialAccessToken(out string accessToken))
            {
              context.Response.StatusCode = 401;
              byte[] bytes = Encoding.UTF8.GetBytes("No authenticated lanroNor access token is available");
              context.Response.ContentType = "text/plain";
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            else
            {
              // For an array or object, ToString gives its JSON text, and that text is saved as it
              // is.
              string appOrder = val.ToString();
              Console.WriteLine("Authenticated app reorder requested");
              Console.WriteLine("App order: " + appOrder);
              // The order is stored locally; nothing in this branch sends it to the cloud.
              await SaveLocalAppOrderAsync(appOrder);
              context.Response.StatusCode = 200;
              byte[] bytes = Encoding.UTF8.GetBytes("{\"reordered\":true}");
              context.Response.ContentType = "application/json";
              context.Response.ContentLength64 = bytes.Length;
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
          }
          catch (Exception ex)
          {
            Console.WriteLine("App reorder failed: " + ex.GetType().Name);
            // The status is chosen by exception type: UnauthorizedAccessException gives 401,
            // InvalidDataException or a JSON exception gives 400, and anything else gives 503. The
            // error code is the same in every case.
            context.Response.StatusCode = ex is UnauthorizedAccessException ? 401 : ex is InvalidDataException || ex is Newtonsoft.Json.JsonException ? 400 : 503;
            await WebServer.WriteJsonResponse(context, new
            {
              error = "app_reorder_unavailable"
            });
          }
          return;
        }
        else if (type == RequestType.FlappyBirdStoreScore)
        {
          try
          {
            Dictionary<string, object> source = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonData);
            // userID and score are parsed from their text form, so both numbers and numeric
            // strings work, such as "score":37 or "score":"37". Anything else gets a plain-text
            // 400.
            if (source == null || !source.TryGetValue("userID", out object val1) || val1 == null || !int.TryParse(val1.ToString(), out int UserID) || !source.TryGetValue("score", out object val2) || val2 == null || !int.TryParse(val2.ToString(), out int Score))
            {
              context.Response.StatusCode = 400;
              byte[] bytes = Encoding.UTF8.GetBytes("Missing or invalid userID or score");
              context.Response.ContentType = "text/plain";
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            else
            {
              Console.WriteLine("Flappy Bird store score called");
              Console.WriteLine("User ID: " + UserID.ToString());
              Console.WriteLine("Score: " + Score.ToString());
              Console.WriteLine("macEnt: [redacted]");
              // The score goes to the cloud as a form post together with Program.MachineEntropy.
              using (HostedHttpClient client = new HostedHttpClient())
              {
                using (FormUrlEncodedContent content = new FormUrlEncodedContent(new KeyValuePair<string, string>[3]
                {
                  new KeyValuePair<string, string>("userID", UserID.ToString()),
                  new KeyValuePair<string, string>("score", Score.ToString()),
                  new KeyValuePair<string, string>("macEnt", Program.MachineEntropy)
                }))
                {
                  using (HttpResponseMessage response = await client.PostAsync("https://lanronor.example/php/flappybirdStoreScore.php", (HttpContent)content))
                  {
                    string str = await response.Content.ReadAsStringAsync();
                    Console.WriteLine("Cloud Flappy Bird score response:");
                    Console.WriteLine(str);
                    // A non-success status throws with the cloud body in the message and becomes a
                    // plain-text 500.
                    if (!response.IsSuccessStatusCode)
                      throw new Exception("Cloud Flappy Bird score update failed: " + str);
                  }
                }
              }
              context.Response.StatusCode = 200;
              byte[] bytes = Encoding.UTF8.GetBytes("{\"stored\":true}");
              context.Response.ContentType = "application/json";
              context.Response.ContentLength64 = bytes.Length;
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
          }
          catch (Exception ex)
          {
            context.Response.StatusCode = 500;
            byte[] bytes = Encoding.UTF8.GetBytes("Flappy Bird score store failed: " + ex.Message);
            context.Response.ContentType = "text/plain";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
          }
          return;
        }
        else if (type == RequestType.UpdateFlightNo)
        {
          try
          {
            var data = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonData);

            // A missing id becomes an empty string; it is required only for logbook updates.
            string id = data != null && data.TryGetValue("id", out var idObj) ? (Convert.ToString(idObj)?.Trim() ?? "") : "";
            // location defaults to logbook when the key is absent, and it is lowercased, so
            // Current also selects the current flight.
            string loc = data != null && data.TryGetValue("location", out var locObj) ? (Convert.ToString(locObj)?.Trim() ?? "logbook").ToLowerInvariant() : "logbook";

            // A null or empty object is refused before location is examined.
            if (data == null || data.Count == 0)
            {
              context.Response.StatusCode = 400;
              byte[] bytes = System.Text.Encoding.UTF8.GetBytes("{\"error\":\"Invalid or empty payload.\"}");
              context.Response.ContentType = "application/json";
              context.Response.ContentLength64 = bytes.Length;
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
              return;
            }

            // The whole map, including id and location, is handed to FlightTracker; this check
            // only requires at least one other key. For example, {"id":"7","flightNo":"AB123"}
            // updates logbook entry 7, while {"id":"7"} alone gets 400.
            bool hasFields = data.Keys.Any(k =>
                !String.Equals(k, "id", StringComparison.OrdinalIgnoreCase) &&
                !String.Equals(k, "location", StringComparison.OrdinalIgnoreCase));

            if (!hasFields)
            {
              context.Response.StatusCode = 400;
              byte[] bytes = System.Text.Encoding.UTF8.GetBytes("{\"error\":\"No update fields supplied.\"}");
              context.Response.ContentType = "application/json";
              context.Response.ContentLength64 = bytes.Length;
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
              return;
            }

            // The switch decides the target; any location other than current or logbook is
            // answered 400 in the default case.
            switch (loc)
            {
              // current needs no id. A false return from the update is answered 404 Current flight
              // not found.
              case "current":
                if (!FlightTracker.UpdateCurrentFlightFields(data))
                {
                  context.Response.StatusCode = 404;
                  byte[] bytes = System.Text.Encoding.UTF8.GetBytes("{\"error\":\"Current flight not found.\"}");
                  context.Response.ContentType = "application/json";
                  context.Response.ContentLength64 = bytes.Length;
                  context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                  return;
                }
                break;

              case "logbook":
                // Logbook updates need an id that is not blank after trimming.
                if (string.IsNullOrWhiteSpace(id))
                {
                  context.Response.StatusCode = 400;
                  byte[] bytes = System.Text.Encoding.UTF8.GetBytes("{\"error\":\"Missing id.\"}");
                  context.Response.ContentType = "application/json";
                  context.Response.ContentLength64 = bytes.Length;
                  context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                  return;
                }

                // A false return is treated as an unknown id and answered 404.
                if (!FlightTracker.UpdateLogbookEntryFields(id, data))
                {
                  context.Response.StatusCode = 404;
                  byte[] bytes = System.Text.Encoding.UTF8.GetBytes("{\"error\":\"Logbook entry not found.\"}");
                  context.Response.ContentType = "application/json";
                  context.Response.ContentLength64 = bytes.Length;
                  context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                  return;
                }
                break;

              // An explicit null location arrives here as an empty string and is refused like any
              // other unknown value.
              default:
                context.Response.StatusCode = 400;
                byte[] bytes2 = System.Text.Encoding.UTF8.GetBytes("{\"error\":\"location must be 'current' or 'logbook'.\"}");
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes2.Length;
                context.Response.OutputStream.Write(bytes2, 0, bytes2.Length);
                return;
            }

            context.Response.StatusCode = 200;
            byte[] bytes3 = System.Text.Encoding.UTF8.GetBytes("{\"success\":true}");
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes3.Length;
            context.Response.OutputStream.Write(bytes3, 0, bytes3.Length);
          }
          catch (Exception ex)
          {
            // Any exception, such as a malformed body or an error from the update, gives 500 with
            // its message.
            context.Response.StatusCode = 500;
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(new { error = ex.Message }));
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
          }
          return;
        }
        else if (type == RequestType.DeleteLogbookEntry)
        {
          try
          {
            var data = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonData);
            // The id is trimmed, and a missing or null value becomes an empty string.
            string id = data != null && data.TryGetValue("id", out var idObj) ? (Convert.ToString(idObj)?.Trim() ?? "") : "";

            if (string.IsNullOrWhiteSpace(id))
            {
              context.Response.StatusCode = 400;
              byte[] bytes = System.Text.Encoding.UTF8.GetBytes("{\"error\":\"Missing id.\"}");
              context.Response.ContentType = "application/json";
              context.Response.ContentLength64 = bytes.Length;
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
              return;
            }

            // DeleteLogbookEntry returning false is treated as not found.
            if (!FlightTracker.DeleteLogbookEntry(id))
            {
              context.Response.StatusCode = 404;
              byte[] bytes = System.Text.Encoding.UTF8.GetBytes("{\"error\":\"Logbook entry not found.\"}");
              context.Response.ContentType = "application/json";
              context.Response.ContentLength64 = bytes.Length;
              context.Response.OutputStream.Write(bytes, 0, bytes.Length);
              return;
            }

            context.Response.StatusCode = 200;
            // The reply confirms the deletion with both success and deleted true.
            byte[] bytes2 = System.Text.Encoding.UTF8.GetBytes("{\"success\":true,\"deleted\":true}");
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes2.Length;
            context.Response.OutputStream.Write(bytes2, 0, bytes2.Length);
          }
          catch (Exception ex)
          {
            // Parse errors and failures from the delete call give 500 with their message.
            context.Response.StatusCode = 500;
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(new { error = ex.Message }));
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
          }
          return;
        }
        else
          Console.WriteLine("Invalid Request type");
      }
      // This is the shared acknowledgement for branches that write no reply of their own, such as
      // last-state, settings, create-user, legacy fuel and an unknown type. It sends a plain-text line
      // naming the request type.
      byte[] bytes1 = Encoding.UTF8.GetBytes($"{type.ToString()} data received and stored successfully.");
      context.Response.ContentType = "text/plain";
      context.Response.ContentLength64 = (long)bytes1.Length;
      context.Response.OutputStream.Write(bytes1, 0, bytes1.Length);
      // Closing here ends the response for every branch that reaches the end.
      context.Response.Close();
    }
  }
}
