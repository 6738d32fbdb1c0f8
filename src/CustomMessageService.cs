/*
 * Implements the host's message service without showing anything: errors, information and warnings
 * are dropped, and prompts are answered at once with a fixed refusing or cancelling result chosen
 * by the prompt's button set, never the supplied default.
 */
using _3S.CoDeSys.Core;

namespace Renvenia.IntegrationPlugIn
{
    /// <summary>
    ///  Provide an empty MessageService
    /// </summary>
    internal class CustomMessageService : IMessageService
    {
        #region IMessageService Members
       

        /// <summary>
        /// Error, Information and Warning discard the message; nothing is shown or logged.
        /// </summary>
        public void Error(string stMessage)
        {
           
        }

        public void Information(string stMessage)
        {
            
        }

        public PromptResult Prompt(string stMessage, object[] items, PromptChoice choice, PromptResult defaultResult, out bool[] selection)
        {
            // One false entry per item, so the caller gets an array of matching size with nothing
            // selected; a null items array makes the Length access throw.
            selection = new bool[items.Length];
            // Picks the negative or cancelling button of each choice, e.g. OkCancel gives Cancel
            // and RetryIgnore gives Ignore; any other choice falls back to No.
            switch (choice)
            {
                case PromptChoice.YesNo:
                case PromptChoice.YesNoCancel:
                    return PromptResult.No;
                case PromptChoice.OkCancel:
                case PromptChoice.AbortRetryIgnore:
                    return PromptResult.Cancel;
                case PromptChoice.RetryCancel:
                    return PromptResult.Cancel;
                case PromptChoice.RetryIgnore:
                    return PromptResult.Ignore;
                default:
                    return PromptResult.No;
            }
        }

        /// <summary>
        /// Same answer table as the overload above, without a selection array.
        /// </summary>
        public PromptResult Prompt(string stMessage, PromptChoice choice, PromptResult defaultResult)
        {
            switch (choice)
            {
                case PromptChoice.YesNo:
                case PromptChoice.YesNoCancel:
                    return PromptResult.No;
                case PromptChoice.OkCancel:
                case PromptChoice.AbortRetryIgnore:
                    return PromptResult.Cancel;
                case PromptChoice.RetryCancel:
                    return PromptResult.Cancel;
                case PromptChoice.RetryIgnore:
                    return PromptResult.Ignore;
                default:
                    return PromptResult.No;
            }

           
        }

        public void Warning(string stMessage)
        {
           

        }



        #endregion
    }
}
