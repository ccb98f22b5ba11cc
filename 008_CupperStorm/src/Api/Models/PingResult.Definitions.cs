/*
 * JSON body of the ping response; Status and Service keep fixed defaults, while the ping handler
 * sets Version, Time, Port and Pid.
 */
using Dalsanix.Core.Object.Json;
using System;

namespace CupperStorm.Api.Models;

public class PingResult : JsonObject
{
    public string Status { get; set; } = "ok";
    public string Service { get; set; } = "CupperStorm.Api";
    public string Version { get; set; } = string.Empty;
    public string Time { get; set; } = string.Empty;
    public int Port { get; set; }
    public int Pid { get; set; }
}
