/*
 * Stand-in for the graph client's settings: where the graph answers and the key it is asked with.
 */
using System;

namespace EPiServer.ContentGraph.Configuration
{
    public class OptiGraphOptions : ICloneable
    {
        public string SingleKey { get; set; }
        public string GatewayAddress { get; set; }
        public bool UseHmacKey { get; set; }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
