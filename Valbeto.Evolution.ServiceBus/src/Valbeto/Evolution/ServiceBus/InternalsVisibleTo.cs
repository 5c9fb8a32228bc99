using System.Runtime.CompilerServices;

// The tests reach the bus's internal client, controller, orchestrator and task queue.
[assembly: InternalsVisibleTo("Valbeto.Tests")]
