/*
 * JSON response bodies: a job's drawing list under dxf, read by GetDrawingsByJobID, and an integer
 * drawing status.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace LanvaRix.CAD.Model
{
    public class DrawingPackage
    {
        [JsonProperty("dxf")]
        public List<Drawing> Drawings { get; set; }
    }

    public class DrawingStatus
    {
        [JsonProperty("status")]
        public Int32 Status { get; set; }

    }
}
