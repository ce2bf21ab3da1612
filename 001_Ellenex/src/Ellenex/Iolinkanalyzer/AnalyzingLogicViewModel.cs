/*
 * Exposes the analyzing logic's statistics and display collections to the user interface through
 * read-only properties, each of which reads the wrapped instance on every access.
 */
using Ellenex.Iodd;
using Ellenex.IolinkAnalyzer.Gui;
using NLog;
using NLog.Targets.Wrappers;

namespace Ellenex.IolinkAnalyzer
{
    class AnalyzingLogicViewModel
    {
        private AnalyzingLogic _analyzingLogic;
        
        public BatchingObservCollection<TransferListItemViewModel> VisibleTransfers => _analyzingLogic.VisibleTransfers;
        public IolinkParserStatistics Statistics => _analyzingLogic.Statistics;
        public BatchingObservCollection<FrameViewModel> VisibleFrames => _analyzingLogic.VisibleFrames;
        public BatchingObservCollection<IsduViewModel> VisibleIsdus => _analyzingLogic.VisibleIsdus;
        public BatchingObservCollection<IolinkEventViewModel> VisibleEvents => _analyzingLogic.VisibleEvents;
        public BatchingObservCollection<SafetyFrameViewModel> VisibleSafetyFrames => _analyzingLogic.VisibleSafetyFrames;
        
        /// <summary>
        /// Only keeps the given instance, so the properties always return its current collections
        /// and statistics.
        /// </summary>
        public AnalyzingLogicViewModel(AnalyzingLogic logic)
        {
            _analyzingLogic = logic; 
        }
    }
}
