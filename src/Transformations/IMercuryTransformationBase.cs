using System.Collections.Generic;
using CalroVex.CommonComponents.ResultsHandler;
using CalroVex.MercuryCommonExecutionService;
using CalroVex.ThermalCommon.Calibration;

namespace CalroVex.Mercury.General.Transformations
{
    /// <summary>
    /// deprecated - goes away when old style transforms go by the way side - don't use. 
    /// </summary>
    public interface IMercuryAutoCalSupportedTransformation
    {
        /// <summary>
        /// The result of the last CanTransform check.
        /// </summary>
        AutoCalResult LastResult { get; }
        /// <summary>
        /// Reports through the result whether the collected files are enough for this
        /// transformation.
        /// </summary>
        bool CanTransform(List<ResultsFile> results, out AutoCalResult result);
    }
    /// <summary>
    /// interface supporting the mercury variant of the analysis -- a generic transformation base.  Used to create transformations that can do analysis based 
    /// on file on disk, current instrument, and existing transformations.
    /// </summary>
    public interface IMercuryTransformationBase : IMercuryAutoCalSupportedTransformation
    {
        /// <summary>
        /// The file must supply proper cal data (validation data) in the  form of the number of points indecating simple cal data or full cal data.
        /// zone is for multizone transformations, which do not perticipate. 
        /// </summary>
        /// <param name="file"></param>
        /// <param name="zone"></param>
        /// <param name="minPts"></param>
        /// <returns></returns>
        bool HasCalData(ResultsFile file, int zone, int minPts);

        /// <summary>
        /// Set scalars / meta containers of input files into the output file: results
        /// </summary>
        /// <param name="inputFiles">files that are utilized to perform the transformation</param>
        /// <param name="analysisFile">destination for the output of the transformation, cal / autob / gucop</param>
        void SetAnalysisScalarsAndMeta(List<ResultsFile> inputFiles, ResultsFileMercuryCalAnalysis analysisFile);

        /// <summary>
        /// Set summaries of input files into the output file: results
        /// </summary>
        /// <param name="file">destination for the output of the transformation, cal / autob / gucop</param>
        /// <param name="instrument">used to lookup the intrumet summarry</param>
        bool SetAnalysisSummarries(ResultsFileMercuryCalAnalysis file, TriosMercuryCommonInstrument instrument);
    }

}
