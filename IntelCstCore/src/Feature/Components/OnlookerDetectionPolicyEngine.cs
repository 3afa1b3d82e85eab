/*
 * Counts the faces that pass every registered filter and reports an onlooker when that count
 * exceeds a threshold, which is read fresh from its provider on each check.
 */
using Intel.Cst.Core.Util;

namespace Intel.Cst.Core.Feature.Components
{
    class OnlookerDetectionPolicyEngine
    {
        private const int DEFAULT_THRESHOLD = 1;

        private readonly List<Func<FaceData, bool>> filters = [];

        private Func<int> thresholdProvider = () => DEFAULT_THRESHOLD;

        private int GetOnlookerCount(IEnumerable<FaceData> inputData) 
        {
            // A face counts only if all filters accept it; with no filters every face counts, and
            // checked makes an overflowing count throw instead of wrapping.
            return inputData.Aggregate(0, (total, data) =>
            {
                // We have to check whether each filter accepts the data
                return filters.All(filter => filter(data)) 
                ? checked(total + 1) 
                : total;
            });
        }

        public OnlookerDetectionPolicyEngine AddFilter(Func<FaceData, bool> filter)
        {
            filters.Add(filter);
            return this;
        }

        public OnlookerDetectionPolicyEngine WithThreshold(int threshold)
        {
            thresholdProvider = () => threshold;
            return this;
        }

        public OnlookerDetectionPolicyEngine WithThreshold(Func<int> thresholdProvider)
        {
            ArgumentNullException.ThrowIfNull(thresholdProvider);
            this.thresholdProvider = thresholdProvider;
            return this;
        }

        public bool OnlookerPresent(IEnumerable<FaceData> faceData)
        {
            int count = GetOnlookerCount(faceData);

            // Strictly greater: with the default threshold of 1, two counted faces report an
            // onlooker and one does not.
            return count > thresholdProvider();
        }
    }
}
