/*
 * Base for actions that track whether a submission is in progress. SubmitWithProcessingAsync sets
 * the flag before submitting, and the flag is cleared either by a caller or automatically when the
 * action reaches Cancelled or Finished, with every clear raising OnProcessingDone.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public abstract class ProcessingAction : Action, IProcessingAction
    {
        private bool _processing;
        public event ProcessingDoneDelegate? OnProcessingDone;

        public bool Processing
        {
            get => _processing;
            set
            {
                _processing = value;

                // Each set to false raises the event, even if the flag was already false.
                if (!_processing)
                {
                    OnProcessingDone?.Invoke();
                }
            }
        }

        protected ProcessingAction()
        {
            // Subscribed in the constructor, so every derived action gets the automatic reset.
            OnStateChange += HandleStateChanged;
        }

        private void HandleStateChanged(ActionState state)
        {
            if (state is ActionState.Cancelled or ActionState.Finished)
            {
                Processing = false;
            }
        }

        protected async Task SubmitWithProcessingAsync()
        {
            Processing = true;
            // The flag stays true after SubmitAsync returns; it is cleared only by a later state
            // change or an explicit set.
            await SubmitAsync().ConfigureAwait(false);
        }
    }
}
