namespace Mimerex.API.AM.Repository
{
    /// <summary>
    /// Data of object properties that the API keeps: the numbering sequences (tblIdSeq).
    /// </summary>
    public interface IObjectPropertyRepository
    {
        /// <summary>
        /// Takes the next value of the sequence (prefix, number, suffix) and advances it.
        /// </summary>
        string GetNextSeqValue(int sequenceId);
    }
}
