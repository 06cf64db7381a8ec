namespace QuaviVex.Core
{
    // Outcome of a player action: success, or the reason it was refused.
    public readonly struct ActionResult
    {
        public bool Success { get; }
        public string Error { get; }

        /// <summary>
        /// Private, so results come only from Ok, Fail or default. default(ActionResult) is a
        /// failure with a null Error.
        /// </summary>
        ActionResult(bool success, string error)
        {
            Success = success; Error = error;
        }

        public static ActionResult Ok { get { return new ActionResult(true, null); } }

        public static ActionResult Fail(string error) { return new ActionResult(false, error); }

        public override string ToString()
        {
            return Success ? "OK" : "Fail: " + Error;
        }
    }
}
