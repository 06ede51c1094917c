using System.Collections;

namespace NorbeNix.DORSARIONetService01
{
    /// <summary>A loaded list of pratiche, kept by the V12 platform between the requests of a page.</summary>
    public class DORSARIOPraticheLoadedV12
    {
        public string Banca { get; set; }
        public string UserAbil { get; set; }
        public bool MonitorCTRL { get; set; }
        public double ExtractOnlyTopPrt { get; set; }
        public double MaxPrtForDetails { get; set; }
        public double PraticheTotalCount { get; set; }
        public SortedList Pratiche { get; set; }
        public SortedList PraticheOrderBy { get; set; }
        public SortedList ColonnePratiche { get; set; }
        public SortedList RecordPratche { get; set; }
    }
}
