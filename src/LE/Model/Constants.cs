namespace LE.Model {
    public static class Constants {

        /// <summary>
        /// Maps value linearly from min..max onto newMin..newMax, e.g. 2.5 of 0..5 onto 0..0.7
        /// gives 0.35.
        /// </summary>
        public static double scale(double value, double min, double max, double newMin, double newMax) {
            return newMin + (value - min) * (newMax - newMin) / (max - min);
        }
    }
}
