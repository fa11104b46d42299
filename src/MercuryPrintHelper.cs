using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using CalroVex.CommonComponents.ResultsHandler;
using CalroVex.CommonComponents.ResultsHandler.InstrumentGeneral;
using CalroVex.DataPackSupport;
using CalroVex.Mercury.FileSupport;
using CalroVex.Mercury.FileSupport.EventAnalysis;
using CalroVex.Mercury.Types.TestType;
using CalroVex.MercuryCommonEnumerations.MercuryCommonTest;
using CalroVex.MercuryCommonTestService;
using CalroVex.MercuryCommonUnitsService;
using CalroVex.ThermalCommon;
using CalroVex.ThermalResources.Properties;
using CalroVex.Utils;

namespace CalroVex.Mercury.General
{
    /// <summary>
    /// Base for test printing and listing: builds sample and procedure text or parameter lists from
    /// the results file held by the document.
    /// </summary>
    public abstract class MercuryPrintHelper : IPrintSampleText, IDisposable
    {
        protected ITest CurrentTest;
        protected IUnitsService UnitsService;

        protected IAppDoc AppDoc;

        private readonly StringBuilder _sbPrintText = new StringBuilder();

        public MercuryPrintHelper(IAppDoc appDoc)
        {
            this.AppDoc = appDoc;
            // The document must be an IResultsDoc whose instrument is a
            // TriosMercuryCommonInstrument; otherwise the cast or the "as" result makes this
            // constructor throw.
            var instrument = ((IResultsDoc)(AppDoc)).Instrument as TriosMercuryCommonInstrument;

            UnitsService = instrument.TheUnitsService;
        }

        /// <summary>
        /// Prints the current test
        /// </summary>
        /// <param name="showPrintDialog">Flag to indicate whether or not to display a print dialog</param>
        public void PrintTest(bool showPrintDialog)
        {
            using (var printer = new TaListPrinter())
            {
                // Refreshes CurrentTest before text is built; PrepPrint prints nothing but an
                // empty string when no test is found.
                GetCurrentTest();

                PrepPrint();

                printer.PrintList(showPrintDialog, _sbPrintText.ToString());
            }
        }

        /// <summary>
        /// Displays the current test in a print preview
        /// </summary>
        public void PreviewTest()
        {
            using (var printer = new TaListPrinter())
            {
                GetCurrentTest();

                PrepPrint();

                printer.PrintPreview(_sbPrintText.ToString());
            }
        }

        /// <summary>
        /// Returns true only when the document exposes a Mercury results file with a non-null test
        /// object; CurrentTest is cleared first so a failed lookup never keeps an old test.
        /// </summary>
        public bool GetCurrentTest()
        {
            bool result = false;
            CurrentTest = null;

            if (AppDoc != null)
            {
                if ((AppDoc as IResults) != null)
                {
                    if (((AppDoc as IResults).Results as ResultsFileMercury) != null)
                    {
                        CurrentTest = ((AppDoc as IResults).Results as ResultsFileMercury).TestObject;
                        result = CurrentTest != null;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Opens up the page setup for the print helper
        /// </summary>
        public void TestPageSetup()
        {
            using (var printer = new TaListPrinter())
            {
                printer.PageSetup();
            }
        }

        /// <summary>
        /// Retrieves the current sample text in an unformated string format
        /// </summary>
        /// <returns>String containing the sample text</returns>
        public string GetSampleText()
        {
            GetCurrentTest();

            return RetrieveSampleText();
        }

        /// <summary>
        /// Retrieves the current sample parameter list
        /// </summary>
        /// <returns>List containing the parameters</returns>
        public List<IParameterInformation> GetSampleParameters()
        {
            GetCurrentTest();

            return RetrieveSampleParameters();
        }

        /// <summary>
        /// Retrieves the current procedure parameter list
        /// </summary>
        /// <returns>List containing the parameters</returns>
        public List<IParameterInformation> GetProcedureParameters()
        {
            GetCurrentTest();

            return RetrieveProcedureParameters();
        }

        /// <summary>
        /// The function populates the internal string to be printed, either as preview or actually printed.
        /// </summary>
        private void PrepPrint()
        {
            // Cleared each time so repeated prints do not accumulate text from earlier calls.
            _sbPrintText.Clear();

            if (CurrentTest != null)
            {
                // Sample section comes before the procedure section in the printed output.
                PrepareSampleText();
                PrepareProcedureText();
            }
        }

        /// <summary>
        /// Retrieves the current sample.
        /// </summary>
        /// <returns>SampleThermal</returns>
        protected SampleThermal GetSample()
        {
            if (AppDoc != null)
            {
                if ((AppDoc as IResults) != null)
                {
                    if ((AppDoc as IResults).Results != null)
                    {
                        if ((AppDoc as IResults).Results.Sample != null)
                        {
                            return (AppDoc as IResults).Results.Sample as SampleThermal;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Null when the document is not IResults or its results are not a Mercury results file.
        /// </summary>
        protected ResultsFileMercury mercuryResultFile
        {
            get
            {
                if ((AppDoc as IResults) != null)
                {
                    if (((AppDoc as IResults).Results as ResultsFileMercury) != null)
                    {
                        return (AppDoc as IResults).Results as ResultsFileMercury;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Appends an int named value to the parameter list
        /// </summary>
        /// <param name="parameters">ParameterList to append to</param>
        /// <param name="name">Name of the parameter</param>
        /// <param name="value">Value of the parameter</param>
        protected void AppendParameter(List<IParameterInformation> parameters, string name, int value)
        {
            parameters.Add(new ParameterInformation()
                          {
                              Name = name,
                              Value = value.ToString(CultureInfo.CurrentCulture)
                          });
        }

        /// <summary>
        /// Appends a bool named value to the parameter list
        /// </summary>
        /// <param name="parameters">ParameterList to append to</param>
        /// <param name="name">Name of the parameter</param>
        /// <param name="value">Value of the parameter</param>
        protected void AppendParameter(List<IParameterInformation> parameters, string name, bool value)
        {
            parameters.Add(new ParameterInformation()
                          {
                              Name = name,
                              Value = value ? Resources.Yes : Resources.No
                          });
        }

        /// <summary>
        /// Appends a string named value to the parameter list
        /// </summary>
        /// <param name="parameters">ParameterList to append to</param>
        /// <param name="name">Name of the parameter</param>
        /// <param name="value">Value of the parameter</param>
        protected void AppendParameter(List<IParameterInformation> parameters, string name, string value)
        {
            parameters.Add(new ParameterInformation()
                          {
                              Name = name,
                              Value = value
                          });
        }

        /// <summary>
        /// Appends a string named value plus units to the parameter list
        /// </summary>
        /// <param name="parameters">ParameterList to append to</param>
        /// <param name="name">Name of the parameter</param>
        /// <param name="value">Value of the parameter</param>
        /// <param name="units">Units string of the parameter</param>
        protected void AppendParameter(List<IParameterInformation> parameters, string name, string value, string units)
        {
            parameters.Add(new ParameterInformation()
                          {
                              Name = name,
                              Value = string.Format("{0} {1}", value, units)
                          });
        }

        /// <summary>
        /// Retrieves the sample weight from the results file
        /// </summary>
        /// <returns>Sample weight as a string, or an empty string if there is no results file</returns>
        protected string GetSampleWeight()
        {
            string sampleWeight = string.Empty;
            if (AppDoc != null)
            {
                if ((AppDoc as IResults) != null)
                {
                    if (((AppDoc as IResults).Results as ResultsFileMercury) != null)
                    {
                        // SampleSize is scaled by 1e6 and shown with three decimals, e.g.
                        // 0.0000125 gives "12.500" in an en-US culture. Throws if the sample is
                        // not a SampleThermal.
                        sampleWeight = ((((AppDoc as IResults).Results as ResultsFileMercury).Sample as SampleThermal).SampleSize * 1e6).ToString("N3", CultureInfo.CurrentCulture);
                    }
                }
            }

            return sampleWeight;
        }

        /// <summary>
        /// Prepares the procedure text to print.
        /// The procedure text is invariant of the testbook, so it is done in the endpoint implementation.
        /// </summary>
        private void PrepareProcedureText()
        {
            if (CurrentTest != null)
            {
                // The "#SUBHEADER" prefix marks the line for the list printer; the procedure name
                // is appended only when it is not empty.
                _sbPrintText.AppendLine(string.Format("{0}{1}{2}", "#SUBHEADER", Resources.Procedure, string.IsNullOrEmpty(CurrentTest.ProcedureName) ? string.Empty : string.Format(" : {0}", CurrentTest.ProcedureName)));
                _sbPrintText.AppendLine(string.Format("{0} : {1}", Resources.TestType, CurrentTest.TestTypeName));

                // Segments are numbered from 1 in the printed list.
                for (int i = 0; i < CurrentTest.Procedure.Segments.Count; i++)
                {
                    _sbPrintText.AppendLine(string.Format("{0}.\t{1}", i + 1, CurrentTest.Procedure.Segments[i].AsString));
                }
            }
        }

        /// <summary>
        /// Returns a parameter list representation of procedure parameters
        /// </summary>
        /// <returns></returns>
        protected virtual List<IParameterInformation> RetrieveProcedureParameters()
        {
            List<IParameterInformation> parameters = new List<IParameterInformation>();

            if (CurrentTest != null)
            {
                parameters.Add(new ParameterInformation()
                              {
                                  Name = Resources.TestType,
                                  Value = CurrentTest.TestTypeName
                              });

                parameters.Add(new ParameterInformation()
                              {
                                  Name = Resources.TestName,
                                  Value = CurrentTest.ProcedureName
                              });

                parameters.Add(new ParameterInformation()
                              {
                                  Name = Resources.Segments,
                                  IsSection = true
                              });

                for (int i = 0; i < CurrentTest.Procedure.Segments.Count; i++)
                {
                    parameters.Add(new ParameterInformation()
                                  {
                                      Name = string.Format(Resources.SegmentNumber, i + 1),
                                      Value = CurrentTest.Procedure.Segments[i].AsString
                                  });
                }

                // The Advanced section header is added only when a subclass supplies advanced
                // parameters; the virtual method is called twice, so an override should return the
                // same list each time.
                if (RetrieveAdvancedProcedureParameters().Count > 0)
                {
                    parameters.Add(new ParameterInformation()
                                  {
                                      Name = Resources.Advanced,
                                      IsSection = true
                                  });

                    parameters.AddRange(RetrieveAdvancedProcedureParameters());
                }
            }

            return parameters;
        }

        /// <summary>
        /// The default has no advanced parameters; subclasses override this to add
        /// instrument-specific entries.
        /// </summary>
        protected virtual List<IParameterInformation> RetrieveAdvancedProcedureParameters()
        {
            return new List<IParameterInformation>();
        }

        /// <summary>
        /// Prepares the sample text to print. This is in a formatted string, as opposed to a parameter list.
        /// </summary>
        private void PrepareSampleText()
        {
            if (CurrentTest != null)
            {
                // The "#HEADER" prefix marks the top-level heading for the list printer; the
                // sample name follows only when it is not empty.
                _sbPrintText.AppendLine(string.Format("{0}{1}{2}", "#HEADER", Resources.Sample, string.IsNullOrEmpty(CurrentTest.SampleName) ? string.Empty : string.Format(" : {0}", CurrentTest.SampleName)));
                _sbPrintText.AppendLine(RetrieveSampleText());
            }
        }

        protected abstract string RetrieveSampleText();

        protected abstract List<IParameterInformation> RetrieveSampleParameters();

        /// <summary>
        /// Releases the reference to the document
        /// </summary>
        public void Dispose()
        {
            // Only drops the document reference; later calls see a null AppDoc and fall back to
            // empty results.
            AppDoc = null;
        }
    }
}
