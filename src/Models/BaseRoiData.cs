/*
 * Groups three lists of per-region data, each starting empty rather than null.
 */
using System.Collections.Generic;

namespace BelviLin.Models;

public class BaseRoiData
{
    public List<RoiEsfData> RoiEsfDataList { get; set; } = [];
    public List<RoiMtfData> RoiMtfDataList { get; set; } = [];
    public List<RoiIntensityData> RoiIntensityDataList { get; set; } = [];
}
