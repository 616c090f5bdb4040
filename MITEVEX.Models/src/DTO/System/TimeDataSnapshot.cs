/*
 * Wraps a list of TimeDataDTO objects, kept by reference and replaceable through the setter.
 */
using System.Collections.Generic;

namespace MITEVEX.Models.DTO.System
{
    public class TimeDataSnapshot
    {
        public TimeDataSnapshot(List<TimeDataDTO> timeDataObjects)
        {
            TimeDataObjects = timeDataObjects;
        }
        public List<TimeDataDTO> TimeDataObjects { get; set; }
    }
}
