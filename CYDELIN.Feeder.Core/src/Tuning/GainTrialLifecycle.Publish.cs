/*
 * Publishes what FeederService.TrialView shows after every event: the journal's view of the trial,
 * with the provisional scores of its candidate arms. The scores are worked out again when the
 * complete rounds change, and on the minute's tick when the evidence moved since, not on every
 * counted frame.
 */
namespace CYDELIN.Feeder.Core.Tuning;

internal sealed partial class GainTrialLifecycle
{
    private void Publish(bool tick)
    {
        if (_state is not { } state)
        {
            _view = null;
            return;
        }

        GainTrialView view = state.View();
        if (view.Open is null)
        {
            // No trial is being chosen: no scores, and the next trial scores afresh.
            _scores = null;
            _scoredRounds = -1;
            _scoredRevision = -1;
        }
        else
        {
            long revision = state.Revision;
            if (view.CompleteRounds != _scoredRounds || (tick && revision != _scoredRevision))
            {
                // Null while the population is below the minimum, and for evidence the analysis
                // refuses: the decision says why, and the view must not stop publishing.
                try
                {
                    _scores = state.AnalysisInput(Cfg.SdrTuneExposureLimit) is { } data
                        && GainTrialAnalysis.ProvisionalScores(data) is { } scores
                            ? scores
                            : null;
                }
                catch (Exception ex) when (ex is ArgumentException or OverflowException)
                {
                    _scores = null;
                }

                _scoredRounds = view.CompleteRounds;
                _scoredRevision = revision;
            }
        }

        _view = view with { Scores = _scores! };
    }
}
