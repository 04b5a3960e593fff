/*
 * Groups the output of one edge-detection run into a single value: derivative lists, the named Roi
 * corner and centre coordinates, a success flag and the exception reported on failure.
 */
using System.Collections.Generic;

namespace BelviLin.Models
{
    public struct EdgeDetectionResult
    {
        /// <summary>
        /// Copies of this struct share the same List references, so changes made through one copy
        /// show in every copy.
        /// </summary>
        public List<byte> Derivatives;
        public List<int> XDerivatives;
        public List<int> YDerivatives;
        public Coordinate RoiTTopLeft;
        public Coordinate RoiTTopRight;
        public Coordinate RoiTBottomLeft;
        public Coordinate RoiTBottomRight;
        public Coordinate RoiH1Center;
        public Coordinate RoiH2Center;
        public Coordinate RoiH3Center;
        public Coordinate RoiH4Center;
        public Coordinate RoiV1Center;
        public Coordinate RoiV2Center;
        public Coordinate RoiV3Center;
        public Coordinate RoiT0Center;
        public Coordinate RoiT1Center;
        public Coordinate RoiT2Center;
        public Coordinate RoiT3Center;
        public Coordinate RoiT4Center;
        public Coordinate RoiT5Center;
        public Coordinate RoiT6Center;
        public bool Success;
        public System.Exception ErrorReport;
    }
}
