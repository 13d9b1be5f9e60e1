using DarkUI.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using torsaFen.GDCommon;

namespace torsaFen.IxvaRex
{
    /// <summary>
    /// Asks the autopilot for the whole parameter list and waits until every parameter is received.
    /// 
    /// The reading follows the MAVLink parameter protocol (https://mavlink.io/en/services/parameter.html):
    /// - PARAM_REQUEST_LIST asks for the whole list, the list ends when every index up to PARAM_VALUE.param_count is received.
    /// - Parameters missing from the list are asked by PARAM_REQUEST_READ with param_index set.
    /// - PX4 sends _HASH_CHECK with its hash of the list; a received list matching the stored one means nothing has been changed.
    /// </summary>
    public class readAllParams
    {
        /// <summary>
        /// The list is taken as ended when nothing at all has been heard for this long.
        /// </summary>
        const double ListSilenceSeconds = 3.0;

        /// <summary>
        /// How many times PARAM_REQUEST_LIST is tried before giving up.
        /// </summary>
        const int ListRequestTries = 5;

        /// <summary>
        /// How long PARAM_REQUEST_LIST gets to be answered before it is tried again.
        /// </summary>
        const double FirstAnswerWaitSeconds = 5.0;

        /// <summary>
        /// Rounds of asking the missing values by index.
        /// </summary>
        const int MissingValueRounds = 5;

        /// <summary>
        /// Values asked in one burst before waiting for the answers and asking the still missing ones again.
        /// </summary>
        const int RequestsPerBurst = 10;

        /// <summary>
        /// How long to wait for a burst of answers before asking the still missing values by index again.
        /// </summary>
        const double BurstAnswerWaitSeconds = 1.5;

        /// <summary>
        /// Updated from MavConnection_OnParameterReceived.
        /// </summary>
        private readonly object receivedLock = new object();
        /// <summary>
        /// Indices and names are tracked separately because the stored-set path waits for
        /// parameters by name, not by index.
        /// </summary>
        private readonly HashSet<ushort> receivedIndices = new HashSet<ushort>();
        private readonly HashSet<string> receivedNames = new HashSet<string>();
        private DateTime lastValueTime = DateTime.MinValue;
        private uint? hashOfList;

        /// <summary>
        /// Values read by name when the parameters are taken from the stored set.
        /// </summary>
        private static readonly string[] VolatileParametersTorsaFenUses = new string[]
        {
            "LND_FLIGHT_T_HI", "LND_FLIGHT_T_LO", "LND_FLIGHT_COUNT"
        };

        /// <summary>
        /// Raised exactly once for every ReadAllParams call, including early returns and failures.
        /// </summary>
        public event EventHandler AllParamsRead;
        protected virtual void onAllParamsRead(EventArgs e)
        {
            AllParamsRead?.Invoke(this, e);
        }

        public void ReadAllParams(CancellationToken token, bool readFromVehicle = false)
        {
            MAVConnection mav = MainView.MavConnection;
            if (mav == null || !MainView.GetInstance().IsConnected)
            {
                DarkMessageBox.ShowError("UAV is not conencted.", "Connection error.");
                onAllParamsRead(EventArgs.Empty);
                return;
            }

            // Clears state left over from an earlier read before the handler is attached, so old
            // indices cannot count as received.
            lock (receivedLock)
            {
                receivedIndices.Clear();
                receivedNames.Clear();
                hashOfList = null;
                lastValueTime = DateTime.MinValue;
            }

            ControlPropertyHelper.SetControlPropertyThreadSafe(MainView.GetInstance().MainProgressBar, "Visible", true);
            // The finally block always resumes message posting, even when the read fails.
            mav.StopMessagePosting(600);
            mav.OnParameterReceived += MavConnection_OnParameterReceived;
            try
            {
                string uavId = WaitForAutopilotId(mav, token);

                StoredParameterSet stored = null;
                if (!readFromVehicle && uavId != null)
                    stored = StoredParameterSet.Load(uavId) ?? GdStore.TryGetParameterSet(uavId);

                // The list is requested even when a stored set exists, because the hash and the
                // count only arrive with the list.
                if (!RequestListAndWaitForFirstAnswer(mav, token))
                {
                    MessageColorManager.AddMessage("No parameters received.", "GCS", "Warning", "DockMessages");
                    return;
                }

                uint? hash = HashOfList();
                MainView.log.Info("Parameters: autopilot " + (uavId ?? "unknown") +
                    ", hash of the list " + (hash == null ? "not received" : hash.ToString()) +
                    ", count " + mav.ParamsCount +
                    ", stored set " + (stored == null ? "none" : "hash " + stored.Hash + " count " + stored.ParamCount + " of " + stored.StoredAt.ToString("yyyy-MM-dd HH:mm")));

                // Both the hash and the count must match. A list whose hash never arrived (null)
                // never matches a stored set.
                if (stored != null && hash == stored.Hash && mav.ParamsCount == stored.ParamCount)
                {
                    // Stops the list download already under way, since its values are being
                    // replaced by the stored ones.
                    mav.StopParamList();
                    stored.CopyInto(mav.ParamList);
                    // These values change during flights, so their stored copies would be stale
                    // even when the list hash matches.
                    ReadVolatileParametersTorsaFenUses(mav, token);
                    mav.ParameterValuesFrom = ParameterValuesSource.StoredSet;
                    mav.ParameterValuesTime = stored.StoredAt;
                    MessageColorManager.AddMessage("Parameters unchanged since " + stored.StoredAt.ToString("yyyy-MM-dd HH:mm") + ": taken from the stored set.", "GCS", "", "DockMessages");
                    return;
                }

                WaitUntilListEnds(mav, token);
                AskForMissingValues(mav, token);

                List<ushort> missing = MissingIndices(mav);
                // An incomplete list is neither marked as coming from the vehicle nor stored, so a
                // partial set is never reused.
                if (missing.Count > 0)
                {
                    MessageColorManager.AddMessage("Not all parameters received: " + missing.Count + " of " + mav.ParamsCount + " missing.", "GCS", "Warning", "DockMessages");
                    return;
                }

                mav.ParameterValuesFrom = ParameterValuesSource.Vehicle;
                mav.ParameterValuesTime = DateTime.Now;
                MessageColorManager.AddMessage("Downloaded " + mav.ParamsCount + " parameters.", "GCS", "", "DockMessages");

                // A set is stored only with a hash, because without one it could never be matched
                // later.
                if (uavId != null && hash != null)
                {
                    StoredParameterSet set = StoredParameterSet.FromList(uavId, hash.Value, mav.ParamsCount, mav.ParamList);
                    set.Save();
                    MainView.log.Info("Parameters: set stored for autopilot " + uavId + ", hash " + hash.Value + ", " + set.Parameters.Count + " values.");
                    GdStore.OfferParameterSet(set);
                }
            }
            catch (Exception ex)
            {
                MainView.log.Error("Reading the parameters failed: ", ex);
                MessageColorManager.AddMessage("Reading the parameters failed.", "GCS", "Warning", "DockMessages");
            }
            finally
            {
                mav.OnParameterReceived -= MavConnection_OnParameterReceived;
                mav.ResumeMessagePosting();
                ControlPropertyHelper.SetControlPropertyThreadSafe(MainView.GetInstance().MainProgressBar, "Visible", false);
                onAllParamsRead(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Asks for message 148 until the autopilot's hardware id is known.
        /// </summary>
        private string WaitForAutopilotId(MAVConnection mav, CancellationToken token)
        {
            // Tries at most five times, about one second apart. Returns null if the hardware id is
            // still unknown.
            for (int i = 0; i < 5 && mav.AutopilotHardwareId == null; i++)
            {
                if (token.IsCancellationRequested || !MainView.GetInstance().IsConnected)
                    break;
                mav.DoCommandFast(MavLinkNet.MavCmd.REQUEST_MESSAGE, 148, 0, 0, 0, 0, 0, 0);
                Thread.Sleep(1000);
            }
            return mav.AutopilotHardwareId;
        }

        /// <summary>
        /// Asking again only when nothing at all has been heard avoids restarting the list while it is being sent.
        /// </summary>
        private bool RequestListAndWaitForFirstAnswer(MAVConnection mav, CancellationToken token)
        {
            for (int attempt = 0; attempt < ListRequestTries; attempt++)
            {
                mav.RequestParamList();
                DateTime asked = DateTime.Now;
                while ((DateTime.Now - asked).TotalSeconds < FirstAnswerWaitSeconds)
                {
                    if (token.IsCancellationRequested || !MainView.GetInstance().IsConnected)
                        return false;
                    // Either the hash or any indexed value counts as an answer. Waiting for the
                    // full list is left to WaitUntilListEnds.
                    if (HashOfList() != null || ReceivedIndexCount() > 0)
                        return true;
                    Thread.Sleep(100);
                }
            }
            return false;
        }

        /// <summary>
        /// The end of the list may be lost on its way: it ends when every index is there, or when nothing has been heard for a while.
        /// </summary>
        private void WaitUntilListEnds(MAVConnection mav, CancellationToken token)
        {
            while (!token.IsCancellationRequested && MainView.GetInstance().IsConnected)
            {
                ShowProgress(mav);
                if (MissingIndices(mav).Count == 0)
                    return;
                // LastValueTime starts at MinValue, but by now a value or the hash has already
                // updated it.
                if ((DateTime.Now - LastValueTime()).TotalSeconds > ListSilenceSeconds)
                    return;
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Parameters missing from the list are asked by index in bursts of a few requests with pauses between them,
        /// and every value still missing is asked again in the next round.
        /// </summary>
        private void AskForMissingValues(MAVConnection mav, CancellationToken token)
        {
            for (int round = 1; round <= MissingValueRounds; round++)
            {
                List<ushort> missing = MissingIndices(mav);
                if (missing.Count == 0)
                    return;
                MainView.log.Info("Parameters: " + missing.Count + " values missing, asking by index (round " + round + ").");

                for (int start = 0; start < missing.Count; start += RequestsPerBurst)
                {
                    if (token.IsCancellationRequested || !MainView.GetInstance().IsConnected)
                        return;
                    // Sends ten requests at a time, and the next burst starts once all of them are
                    // answered or 1.5 s have passed. With 23 missing indices, a round sends bursts
                    // of 10, 10 and 3.
                    List<ushort> burst = missing.Skip(start).Take(RequestsPerBurst).ToList();
                    foreach (ushort i in burst)
                        mav.RequestParamByIndex(i);
                    DateTime asked = DateTime.Now;
                    while ((DateTime.Now - asked).TotalSeconds < BurstAnswerWaitSeconds && !AllReceived(burst))
                        Thread.Sleep(50);
                    ShowProgress(mav);
                }
            }
        }

        /// <summary>
        /// The flight time and flight count are read by name.
        /// </summary>
        private void ReadVolatileParametersTorsaFenUses(MAVConnection mav, CancellationToken token)
        {
            lock (receivedLock)
            {
                // Removes the names first, so only fresh answers count and names already seen in
                // the list do not.
                foreach (string name in VolatileParametersTorsaFenUses)
                    receivedNames.Remove(name);
            }
            foreach (string name in VolatileParametersTorsaFenUses)
                mav.GetParam(name, 5, 1500);

            DateTime asked = DateTime.Now;
            // All three names get 8 s together. After that a warning is shown, but the stored set
            // is still used.
            while ((DateTime.Now - asked).TotalSeconds < 8.0)
            {
                if (token.IsCancellationRequested || !MainView.GetInstance().IsConnected)
                    return;
                lock (receivedLock)
                {
                    if (VolatileParametersTorsaFenUses.All(name => receivedNames.Contains(name)))
                        return;
                }
                Thread.Sleep(100);
            }
            MessageColorManager.AddMessage("Flight time and flight count could not be read.", "GCS", "Warning", "DockMessages");
        }

        private List<ushort> MissingIndices(MAVConnection mav)
        {
            var result = new List<ushort>();
            lock (receivedLock)
            {
                // If ParamsCount is 0, nothing is reported missing.
                for (int i = 0; i < mav.ParamsCount; i++)
                    if (!receivedIndices.Contains((ushort)i))
                        result.Add((ushort)i);
            }
            return result;
        }

        private bool AllReceived(List<ushort> indices)
        {
            lock (receivedLock)
            {
                return indices.All(index => receivedIndices.Contains(index));
            }
        }

        private int ReceivedIndexCount()
        {
            lock (receivedLock)
            {
                return receivedIndices.Count;
            }
        }

        private uint? HashOfList()
        {
            lock (receivedLock)
            {
                return hashOfList;
            }
        }

        private DateTime LastValueTime()
        {
            lock (receivedLock)
            {
                return lastValueTime;
            }
        }

        private void ShowProgress(MAVConnection mav)
        {
            if (mav.ParamsCount == 0)
                return;
            // Integer percentage, capped at 100. For example, 150 received of 1000 gives 15.
            int progress = Math.Min(100, ReceivedIndexCount() * 100 / mav.ParamsCount);
            ControlPropertyHelper.SetControlPropertyThreadSafe(MainView.GetInstance().MainProgressBar, "Value", progress);
        }

        private void MavConnection_OnParameterReceived(object sender, MAVLinkParam param)
        {
            lock (receivedLock)
            {
                lastValueTime = DateTime.Now;
                // The hash is not a real parameter, so it is not counted as an index or a name.
                if (param.Name == "_HASH_CHECK")
                    hashOfList = BitConverter.ToUInt32(param.data, 0);
                else
                {
                    receivedIndices.Add(param.ParamIndex);
                    receivedNames.Add(param.Name);
                }
            }
        }
    }
}
