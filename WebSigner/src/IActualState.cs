/*
 * State of the current operation: its step, id and documents.
 */
using System;

namespace WebSigner
{
    public interface IActualState
    {
        State CurrentState { get; set; }
        String OperationId { get; set; }
        CurrentDocument[] Documents { get; set; }
    }
}
