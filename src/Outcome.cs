namespace DaldaRia {
    // One result a background request has to show: success, or an error with
    // the code, the message, the offending field, a countdown and a note.
    // Plain mutable state.
    //
    // The wait is kept as an absolute deadline, so it counts down on its own
    // once the request has answered.
    sealed class Outcome {
        public Outcome() {
            Code = Message = Field = Info = "";
        }

        public bool Busy { get; set; }

        public string Code { get; private set; }
        public string Message { get; private set; }
        public string Field { get; private set; }
        public string Info { get; private set; }
        public int? AttemptsLeft { get; private set; }

        // Grows on every failure, so consecutive errors are distinguishable
        // even when code and message repeat.
        public int Serial { get; private set; }

        long until;
        string note = "";

        // Seconds left on the wait for the current outcome; 0 once it is over.
        public int Wait { get { return AccountFlow.Remaining(until); } }
        public bool IsError { get { return Code.Length > 0; } }
        /// <summary>
        /// Ready means nothing is running and no wait is pending.
        /// </summary>
        public bool Ready { get { return !Busy && Wait == 0; } }

        /// <summary>
        /// Leaves Serial and Busy untouched, so the failure count survives a success and a clear.
        /// </summary>
        public void Clear() { Code = Message = Field = Info = note = ""; AttemptsLeft = null; until = 0; }

        public void Succeed(string info) {
            Clear();
            Info = info ?? "";
        }

        public void Fail(string code, string message, string field = "", int wait = 0, int? attemptsLeft = null) {
            Fail(code, message, field, wait, attemptsLeft, "");
        }

        public void Fail(string code, string message, string field, int wait, int? attemptsLeft, string note) {
            Clear();
            Code = code ?? ""; Message = message ?? ""; Field = field ?? "";
            AttemptsLeft = attemptsLeft; Serial++;
            this.note = note ?? "";
            // The deadline is kept in milliseconds, and the 1000L keeps the multiplication in
            // long. A wait of 90 gives a deadline of Now() + 90000.
            if (wait > 0) until = AccountFlow.Now() + wait * 1000L;
        }

        public string Text {
            get {
                if (Code.Length == 0) return Info;
                string text = Message;
                // Attempts are named only for invalid_code with a positive count; a count of 1
                // uses the singular.
                if (Code == "invalid_code" && AttemptsLeft != null && AttemptsLeft > 0)
                    text += AttemptsLeft == 1 ? " Resta 1 tentativa." : " Restam " + AttemptsLeft + " tentativas.";
                // The wait is recomputed on every read, so the text counts down without a new
                // Fail.
                int remaining = Wait;
                if (remaining > 0) text += " Tente de novo em " + SecurityFlow.WaitText(remaining) + ".";
                if (note.Length > 0) text += " " + note;
                return text;
            }
        }
    }
}
