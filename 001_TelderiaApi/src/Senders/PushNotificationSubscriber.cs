/*
 * Registers and removes this device's push-notification subscriptions with the push service.
 * SubscribeToPush turns each PushParameters into a nested settings dictionary through GetJson,
 * posts the whole list as one JSON array, and maps the service's error code onto the callback
 * result. UnsubscribeFromPush reuses that path with the unsubscribe flag set. UnsubscribeByEmail
 * takes a separate form-encoded route keyed only by account. The private helpers read device, OS,
 * culture and time-zone data to fill the client section of each entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telderia.Api.Callbacks;
using Telderia.Api.Network;
using Telderia.Api.Parameters;
using Microsoft.Phone.Info;
using Newtonsoft.Json;

namespace Telderia.Api.Senders
{

    public class PushNotificationSubscriber
    {
        /// <summary>
        /// The callback always receives the same parameters list it was given, whatever the
        /// outcome. A failed transport or a non-string body passes the transport result through
        /// unchanged.
        /// </summary>
        public void SubscribeToPush(RequestContext context, List<PushParameters> parameters, Action<CallbackResult<List<PushParameters>>> callback)
        {
            var json = GetJson(parameters);
            const string setNotifyUrl = @"https://push.service.example/set_settings";
            // No cookie token is passed to the client, because each account's cookie travels
            // inside the JSON as mpop.
            var client = WebClientFabric.GetWebClient(WebClientFabric.RequestType.PushSubscribe, context, setNotifyUrl, null, "", "");
            // Tells the service to read the body as JSON rather than as form data.
            client.ContentType = @"application/json";
            client.ProcessUploadStringAsync("POST", json, response =>
            {
                string resultObject;
                if (response.Result == CallbackResults.Successful && (resultObject = response.ResultObject as string) != null)
                {
                    var subscriptionResult = JsonConvert.DeserializeObject<PushSubscriptionResult>(resultObject);
                    // A reply that succeeds at transport level can still carry an error. Only code
                    // 0 counts as Successful, and any other code becomes ServerError.
                    if (subscriptionResult.Error.Code == 0)
                    {
                        callback(new CallbackResult<List<PushParameters>>
                        {
                            Result = CallbackResults.Successful,
                            ResultObject = parameters
                        });
                        return;
                    }
                    callback(new CallbackResult<List<PushParameters>>
                    {
                        Result = CallbackResults.ServerError,
                        ResultObject = parameters
                    });
                }
                else
                {
                    callback(new CallbackResult<List<PushParameters>>
                    {
                        Result = response.Result,
                        ResultObject = parameters
                    });
                }

            }, TypeResults.String);
        }

        /// <summary>
        /// Sets IsUnsubscribe on the caller's object, which GetJson turns into status -1 instead of
        /// 0, and then sends the object as a one-element list through the normal subscribe path.
        /// The flag stays set on that object afterwards.
        /// </summary>
        public void UnsubscribeFromPush(RequestContext context, PushParameters pushParameters, Action<CallbackResult<List<PushParameters>>> callback)
        {
            pushParameters.IsUnsubscribe = true;
            SubscribeToPush(context, new List<PushParameters> { pushParameters }, callback);
        }

        /// <summary>
        /// Removes all push registrations for one account. The body is form data, not JSON, with the
        /// email URL-encoded.
        /// </summary>
        public void UnsubscribeByEmail(RequestContext context, string email, Action<CallbackResult<string>> callback)
        {
            const string url = @"https://push.service.example/ss/unsubscribe_by_account";

            var client = WebClientFabric.GetWebClient(WebClientFabric.RequestType.PushSubscribe, context, url, null, "", "");
            var data = string.Format("account={0}", System.Net.HttpUtility.UrlEncode(email));
            client.ProcessUploadStringAsync("POST", data, response =>
            {
                string resultObject;
                if (response.Result == CallbackResults.Successful && (resultObject = response.ResultObject as string) != null)
                {
                    var subscriptionResult = JsonConvert.DeserializeObject<PushSubscriptionResult>(resultObject);
                    // Both branches pass on the service message. As for subscribing, only error
                    // code 0 counts as done, and any other code becomes ServerError.
                    if (subscriptionResult.Error.Code == 0)
                    {
                        callback(new CallbackResult<string>
                        {
                            Result = response.Result,
                            ResultObject = subscriptionResult.Error.Message
                        });
                        return;
                    }
                    callback(new CallbackResult<string>
                    {
                        Result = CallbackResults.ServerError,
                        ResultObject = subscriptionResult.Error.Message
                    });
                }
                else
                {
                    // Without a readable body there is no service message, so the name of the
                    // transport result is returned as the text.
                    callback(new CallbackResult<string>
                    {
                        Result = response.Result,
                        ResultObject = response.Result.ToString()
                    });
                }
            }, TypeResults.String);
        }

        /// <summary>
        /// Produces one JSON object per entry, in input order. AccountInfo and its Tokens may be
        /// null, and they then give empty mpop and account values. Preference is read directly, so
        /// it must be set. The braced placeholders in the toast run parameter are passed through as
        /// text.
        /// </summary>
        private static string GetJson(IEnumerable<PushParameters> parameters)
        {
            // The OS version decides whether the tile section below asks for an iconic tile or a
            // flip tile, with 8.0.0 or later choosing iconic.
            bool isWinPhone8 = Environment.OSVersion.Version >= new Version(8, 0, 0);
            // Status is -1 for an unsubscribe and 0 otherwise. NewMessageText carries
            // DepersonalizedString only when the preference asks for depersonalized notifications,
            // and is empty otherwise. Each entry also reads the device id, time zone, culture and
            // model, so all entries in one call share those values.
            var dynamicParameters = parameters.Select(parameter => new Dictionary<string, object>
            {
                { "mpop", parameter.AccountInfo != null && parameter.AccountInfo.Tokens != null ? parameter.AccountInfo.Tokens.CookieToken : string.Empty },
                { "status", parameter.IsUnsubscribe ? -1 : 0 },
                { "count", "0" },
                { "account", parameter.AccountInfo != null ? parameter.AccountInfo.Account : string.Empty },
                { "platform", "wp7" },
                { "application", "mail" },
                { "token", parameter.ChannelUri },
                {
                    "settings", new Dictionary<string, object>
                    {
                        { "wp7_toast_notify", 1 },
                        { "NewMessageText", parameter.Preference.IsDepersonalizeNotification ? parameter.DepersonalizedString : string.Empty },
                        { "wp:ToastRunParam", "/View/Pages/ReadMailPage.xaml?type={%TYPE%}&from={%SENDER%}&to={%RECEIVER%}&subject={%SUBJECT%}&folder={%FOLDER%}&id={%ID%}&fromPush=1" },
                        { "wp:ApplicationEventType", "mail" },
                        {
                            "wp:TileType", new Dictionary<string, object>
                            {
                                { "Flip", isWinPhone8 ? "false" : "true" }, // for WP8 should be false
                                { "Iconic", isWinPhone8 ? "true" : "false" } // for WP8 should be true
                            }
                        },
                        { "wp:SendCounter", 1 },
                        { "profile", "production" },
                        {
                            "client", new Dictionary<string, object>
                            {
                                { "platform", GetPlatformInfo() },
                                { "version", parameter.AppVersion },
                                { "name", "APP_ID_PLACEHOLDER" },
                                { "info", GetDeviceModel() },
                                { "type", "Smartphone" },
                                { "lang", GetLocal() }
                            }
                        },
                        {
                            "badge", new Dictionary<string, object>
                            {
                                { "mode", "unread" },
                                { "status", "true" }
                            }
                        },
                        { "device_id", GetDeviceId() },
                        { "ClientTimeZone", GetGMTOffset() },
                        {
                            "capabilities", new Dictionary<string, object>
                            {
                                {
                                    "can_mail", new Dictionary<string, object>
                                    {
                                        { "PushDeliveryTimeRange", GetTimeRange(parameter.Preference.IsNotificationAllday, parameter.Preference.NotificationFrom, parameter.Preference.NotificationTill) },
                                        {
                                            "Filter", new Dictionary<string, object>
                                            {
                                                {
                                                    "SocialNetwork", new Dictionary<string, object>
                                                    {
                                                        { "excludeList", new List<object>() },
                                                        { "enabled", "false" }
                                                    }
                                                },
                                                {
                                                    "Folder", new Dictionary<string, object>
                                                    {
                                                        { "filterList", new List<object>() },
                                                        { "enabled", "false" }
                                                    }
                                                },
                                                {
                                                    "Service", new Dictionary<string, object>
                                                    {
                                                        { "excludeList", new List<object>() },
                                                        { "enabled", "false" }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                },
                                { "can_agent", 0 }
                            }
                        }
                    }
                }
            }).ToList();
            // With TypeNameHandling.None, no type entries are written, so the service receives
            // only the dictionary keys and values, and the assembly-format setting has nothing to
            // act on.
            var json = JsonConvert.SerializeObject(dynamicParameters, Formatting.None,
                new JsonSerializerSettings
                {
                    TypeNameHandling = TypeNameHandling.None,
                    TypeNameAssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple
                });
            return json;
        }

        /// <summary>
        /// Uses BaseUtcOffset, so daylight saving is not reflected. The sign comes from Ticks and
        /// the digits from the absolute hours and minutes. For example, +05:30 gives GMT+0530 and
        /// -03:30 gives GMT-0330, while a zero offset has no positive ticks and gives GMT-0000.
        /// </summary>
        private static string GetGMTOffset()
        {
            var zone = TimeZoneInfo.Local;
            var offset = "GMT" + (zone.BaseUtcOffset.Ticks > 0 ? "+" : "-") + Math.Abs(zone.BaseUtcOffset.Hours).ToString("D2") + Math.Abs(zone.BaseUtcOffset.Minutes).ToString("D2");
            return offset;
        }

        /// <summary>
        /// An all-day setting yields an empty string. Otherwise it yields two 24-hour times joined
        /// by a dash, using only the time of day of each value. For example, 22:00 and 07:30 give
        /// 22:00-07:30.
        /// </summary>
        private static string GetTimeRange(bool isAllDay, DateTime @from, DateTime till)
        {
            return isAllDay ? string.Empty : string.Format("{0}-{1}", @from.ToString("HH:mm"), till.ToString("HH:mm"));
        }

        /// <summary>
        /// Swaps the dash in the current culture name for an underscore, so en-US becomes en_US.
        /// </summary>
        private static string GetLocal()
        {
            var local = System.Threading.Thread.CurrentThread.CurrentCulture.Name;
            return local.Replace('-', '_');
        }

        /// <summary>
        /// Returns the device's unique id bytes as uppercase hex with no separators. For example,
        /// bytes 0x0A and 0xFF give 0AFF.
        /// </summary>
        private static string GetDeviceId()
        {
            return BitConverter.ToString((byte[])DeviceExtendedProperties.GetValue("DeviceUniqueId")).Replace("-", "");
        }

        /// <summary>
        /// Joins the manufacturer, the device name and a fixed radio label with semicolons.
        /// </summary>
        private static string GetDeviceModel()
        {
            return String.Format("{0};{1};GSM/CDMA",
                DeviceStatus.DeviceManufacturer, DeviceStatus.DeviceName);
        }

        /// <summary>
        /// Keeps only three version parts, so OS version 8.0.10211.0 gives WP-8.0.10211.
        /// </summary>
        private static string GetPlatformInfo()
        {
            return "WP-" + Environment.OSVersion.Version.ToString(3);
        }
    }
}
