/*
 * Carries the state of an import run for display. It holds the source and target collection and
 * project names, the current work item type, status text, an error flag with the last exception,
 * and a step counter. The caller gives the total number of operations to the constructor and calls
 * Inc after each step. Everything else is a plain get/set property.
 */
using System;

namespace WITD
{
    public class ImportProgress
    {
        private const int DefaultNumOperations = 4;
        
        private const int MinValue = 0;
        private int MaxValue;
        private bool _useLog;
        private string _sourceProject;
        private string _currentproject;
        private string _currentWIT;
        private int _percentComplete;
        private string _statusText;
        private bool _hasErrors;
        private Exception _currentError;
        private int _numOps;
        private int _numIncs;
        private string _formatString;
        private string _sourceCollection;
        private string _targetCollection;

        public string SourceCollection
        {
            get { return _sourceCollection; }
            set { _sourceCollection = value; }
        }

        public string TargetCollection
        {
            get { return _targetCollection; }
            set { _targetCollection = value; }
        }

        /// <summary>
        /// Returns the total operation count given to the constructor, not the number of steps done
        /// so far.
        /// </summary>
        public int Complete
        {
            get { return _numOps; }
        }

        public string FormatString
        {
            get { return _formatString; }
            set { _formatString = value; }
        }

        public bool UseLog
        {
            get { return _useLog; }
            set { _useLog = value; }
        }

        public bool HasErrors
        {
            get { return _hasErrors; }
            set { _hasErrors = value; }
        }

        public Exception CurrentError
        {
            get { return _currentError; }
            set { _currentError = value; }
        }

        public string StatusText
        {
            get { return _statusText; }
            set { _statusText = value; }
        }

        public string SourceProject
        {
            get { return _sourceProject; }
            set { _sourceProject = value; }
        }

        public string CurrentProject
        { 
            get { return _currentproject; }
            set { _currentproject = value; }
        }

        public string CurrentWIT
        {
            get { return _currentWIT; }
            set { _currentWIT = value; }
        }

        public int PercentComplete
        {
            get { return _percentComplete; }
            set { _percentComplete = value; }
        }

        /// <summary>
        /// PercentComplete starts at 0, and the step counter starts at its default of 0.
        /// </summary>
        public ImportProgress(int numOps)
        {
            _percentComplete = 0;
            _numOps = numOps;
            MaxValue = _numOps;
        }

        /// <summary>
        /// Counts steps rather than computing a percentage: PercentComplete is set to the raw
        /// count, so after three calls with numOps 4 it reads 3, not 75.
        /// </summary>
        public int Inc()
        {
            _numIncs++;
            _percentComplete = _numIncs;
            return _percentComplete;
        }
    }
}
