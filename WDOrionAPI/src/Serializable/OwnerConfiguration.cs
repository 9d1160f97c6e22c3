/*
 * Contract for owner_configuration with the owner name, the full name and the empty_passwd value,
 * each kept as a string in that element order.
 */
using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
    [DataContract( Name = "owner_configuration", Namespace = "" )]
    public class OwnerConfiguration
    {
        [DataMember( Name = "owner_name", Order = 1 )]
        public string OwnerName { get; set; }

        [DataMember( Name = "fullname", Order = 2 )]
        public string FullName { get; set; }

        [DataMember( Name = "empty_passwd", Order = 3 )]
        public string EmptyPassword { get; set; }
    }
}
