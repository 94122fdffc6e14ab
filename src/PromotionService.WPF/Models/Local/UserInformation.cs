/*
 * Serializable record holding a device id as a Guid.
 */
using System;
using System.Runtime.Serialization;

namespace PromotionService.Models.Local
{
    [DataContract]
    public class UserInformation
    {
        [DataMember] public Guid DeviceId { get; set; }
    }
}
