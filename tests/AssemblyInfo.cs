using Xunit;

// The tests share the one virtual bus of the CANlib stand-in.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
