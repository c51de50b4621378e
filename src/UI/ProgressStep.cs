namespace BRIVABEX.Installer.UI
{
    /// <summary>
    /// A part of the progress bar: a step's own progress 0-100 fills Start to Start + Length of the
    /// whole bar.
    /// </summary>
    public class ProgressStep
    {
        public static readonly ProgressStep Default = new ProgressStep(0, 100);

        public int Start { get; private set; }

        public int Length { get; private set; }

        public ProgressStep(int start, int length)
        {
            Start = start;
            Length = length;
        }

        /// <summary>
        /// The whole bar's percent for the step's own progress.
        /// </summary>
        public int ToOverall(int progress)
        {
            return Start + progress * Length / 100;
        }
    }
}
