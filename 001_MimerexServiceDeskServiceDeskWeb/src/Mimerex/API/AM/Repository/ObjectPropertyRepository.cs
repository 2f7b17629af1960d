using System;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.API.AM.Repository
{
    public class ObjectPropertyRepository : IObjectPropertyRepository
    {
        private class Sequence
        {
            public string txtPrefix { get; set; }
            public string NextNumber { get; set; }
            public string txtSuffix { get; set; }
        }

        /// <summary>
        /// The number keeps its width (leading zeros). A concurrent call that took the same number
        /// first makes this one read the sequence again.
        /// </summary>
        public string GetNextSeqValue(int sequenceId)
        {
            using (var scope = ConnectionScope.Get())
            {
                while (true)
                {
                    var sequence = scope.Connection.QueryFirstOrDefault<Sequence>("select txtPrefix, NextNumber, txtSuffix from tblIdSeq where intIdSeqId = @sequenceId", new { sequenceId }, scope.Transaction)
                        ?? throw new ArgumentException("Sequence does not exist.", nameof(sequenceId));
                    string stored = sequence.NextNumber ?? "";
                    string current = stored.Trim() == "" ? "1" : stored.Trim();
                    string next = (long.Parse(current) + 1).ToString().PadLeft(current.Length, '0');
                    if (scope.Connection.Execute("update tblIdSeq set NextNumber = @next where intIdSeqId = @sequenceId and isnull(NextNumber, '') = @stored", new { next, sequenceId, stored }, scope.Transaction) == 1)
                    {
                        return (sequence.txtPrefix ?? "") + current + (sequence.txtSuffix ?? "");
                    }
                }
            }
        }
    }
}
