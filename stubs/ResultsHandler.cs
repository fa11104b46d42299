// Stand-in for the results framework: results files, zones, matrices, scalars, metadata.
using System;
using System.Collections.Generic;

namespace CalroVex.CommonComponents.General
{
    public class ScalarBucket { }
}

namespace CalroVex.CommonComponents.ResultsHandler
{
    public enum GraphInformationDisplay { }
    public class GraphTextItem { }
    public interface IExperimentProcedureParameters { }
    public interface IExperimentSampleParameters { }
    public interface IParameterInformation { }
    public interface IParametersChange { }
    public class ResultsFile
    {
        public virtual bool IsThermalResultsFile { get; set; }
        public virtual bool HasParametersToShow { get; set; }
        public virtual Dictionary<string, string> Metadata { get; set; }
        public virtual Dictionary<string, string> MetadataDisplayText { get; set; }
        public virtual CalroVex.InstrumentSupport.InstrumentRange InstrumentRange { get; set; }
        public virtual RunningState InferredRunningState { get; set; }
        public virtual GraphInformationDisplay InformationAllowed { get; set; }
        public virtual GraphInformationDisplay InformationOnScreenDefault { get; set; }
        public virtual GraphInformationDisplay InformationOnPrinterDefault { get; set; }
        protected virtual Sample LoadSample(short objectTypeId, System.IO.BinaryReader reader, CalroVex.CommonComponents.General.FastSerialization.IFastSerializationLog log, object o) { throw new NotImplementedException("stub"); }
        public virtual object Clone() { throw new NotImplementedException("stub"); }
        public virtual List<string[]> GetListOfParameters(CalroVex.Utils.IAppDoc doc) { throw new NotImplementedException("stub"); }
        public virtual CalroVex.CommonComponents.General.ScalarBucket GetSummaryScalars(SummaryScalarsContext context, object o) { throw new NotImplementedException("stub"); }
        public virtual void FastWrite(System.IO.BinaryWriter writer, object o) { throw new NotImplementedException("stub"); }
        public virtual bool FastRead(System.IO.BinaryReader reader, CalroVex.CommonComponents.General.FastSerialization.IFastSerializationLog log, object o) { throw new NotImplementedException("stub"); }
        protected virtual void Dispose(bool isDisposing) { throw new NotImplementedException("stub"); }
        public virtual List<GraphTextItem> GetDefaultHeaderItems() { throw new NotImplementedException("stub"); }
        public virtual Scalar GetGraphTextItem(Guid scalarId) { throw new NotImplementedException("stub"); }
        public virtual void CopyFrom(object o) { throw new NotImplementedException("stub"); }
        public virtual void CopyFromNoZones(object o) { throw new NotImplementedException("stub"); }
        public virtual void SetOriginalFileName(string value) { throw new NotImplementedException("stub"); }
        public virtual ResultsMatrixCalculator CreateCalculator(ResultsMatrix matrix) { throw new NotImplementedException("stub"); }
    }
    public class ResultsMatrix { }
    public class ResultsMatrixCalculator { }
    public class ResultsTransformation
    {
        public virtual bool CanTransform(List<ResultsFile> results) { throw new NotImplementedException("stub"); }
    }
    public class ResultsZone { }
    public enum RunningState { }
    public class Sample { }
    public class Scalar { }
    public class SummaryScalarsContext { }
    public interface IResultsDoc { }
}

namespace CalroVex.CommonComponents.ResultsHandler.InstrumentGeneral
{
    public interface IFileTokens { }
    public interface IInstrControlProxy { }
    public interface IInstrRunProxy { }
    public interface IInstrument { }
    public interface IInstrumentActivity { }
    public interface IInstrumentAutomation { }
    public interface IInstrumentDataSupport { }
    public interface IInstrumentDocumentSupport { }
    public interface IMercuryVariableAssociations { }
    public interface ISupportEndOfResultFileAction { }
}
