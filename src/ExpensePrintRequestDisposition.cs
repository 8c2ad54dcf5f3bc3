/*
 * A plain enum of four values, numbered zero through three.
 */
namespace CaltaVia;

internal enum ExpensePrintRequestDisposition
{
    Started,
    CompletedReplay,
    InFlightSame,
    Conflict,
}
