namespace Theatre
{
    public delegate void FunctionNoParameters();

    /// <summary>
    /// Returns true when the string is accepted (a validator) or the work may go on (a status
    /// report).
    /// </summary>
    public delegate bool FunctionOneStringParameter(string s);

    public delegate void FunctionOneBoolParameter(bool b);
}
