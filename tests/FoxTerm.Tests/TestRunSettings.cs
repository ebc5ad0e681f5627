// Mono's Windows Forms (its X11 driver) is not safe when forms live on several threads at once, and
// several test classes open windows: the test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
