// Stand-in for the results framework's transaction: holds the results file's lock while a batch of changes is made.
using System;
using System.Threading;

namespace CalroVex.CommonComponents.ResultsHandler
{
    public sealed class Transaction : IDisposable
    {
        private readonly ResultsFile _file;

        private Transaction(ResultsFile file)
        {
            _file = file;
            Monitor.Enter(_file);
        }

        public static Transaction On(ResultsFile file) => new Transaction(file);

        public void Dispose() => Monitor.Exit(_file);
    }
}
