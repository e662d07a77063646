// The program keeps some state in statics (the open shifts of ShiftManager), shared by every host
// in the test process: test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
