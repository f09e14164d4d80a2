/*
 * Parses a string of semicolon-separated "id,answer" pairs into a bindable list of DialogAnswer
 * objects, skipping any entry that is empty, doesn't split into exactly two parts, or has a
 * non-integer answer.
 */
using System;
using System.ComponentModel;

namespace ClarityTaskService.UI
{
    class DialogAnswer
    {
        public string DialogId { get; set; }
        public int Answer { get; set; }

        public DialogAnswer(string dialogId, int answer)
        {
            this.DialogId = dialogId;
            this.Answer = answer;
        }

        public DialogAnswer(string dialogId, string answer)
        {
            this.DialogId = dialogId;
            // Int32.Parse throws on text that is not an integer or is out of range; GetFromString
            // catches this and drops that entry.
            this.Answer = Int32.Parse(answer);
        }

        public static BindingList<DialogAnswer> GetFromString(string dialogAnswers)
        {
            BindingList<DialogAnswer> answers = new BindingList<DialogAnswer>();
            if (String.IsNullOrEmpty(dialogAnswers))
                return answers;

            // For example, "a,1;b,x;c;;d,2,3" yields one answer (a, 1): "b,x" fails to parse, "c"
            // has one part, the empty piece is skipped, and "d,2,3" has three parts.
            foreach(var didAnswerString in dialogAnswers.Split(';'))
            {
                if (String.IsNullOrEmpty(didAnswerString))
                    continue;

                var didAns = didAnswerString.Split(',');
                if (didAns.Length != 2)
                    continue;

                try
                {
                    answers.Add(new DialogAnswer(didAns[0], didAns[1]));
                }
                catch
                {
                    // ignore the exception so we don't interrupt the programs other background tasks
                }
            }
            return answers;
        }
    }
}
