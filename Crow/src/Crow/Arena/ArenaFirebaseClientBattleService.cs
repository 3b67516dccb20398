/*
 * Runs arena battles computed on the client by wiring an ArenaClientBattlePipeline to the local
 * transport and a chart-based calculator. Each path captures the current uid and account
 * generation and rechecks them before charts or results are used, so an account switch abandons
 * the work. Calculation runs on a worker task that a coroutine on the functions manager polls each
 * frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Crow.Arena {
    public sealed class ArenaFirebaseClientBattleService : IArenaClientBattleService, IArenaAccountBattleService, IArenaClientBattlePreparation {
        /// <summary>
        /// Null when no auth manager exists; Generation reads -1 in the same situation.
        /// </summary>
        public string Uid => Singleton<FirebaseAuthManager>.HasInstance ? Singleton<FirebaseAuthManager>.Instance.UserId : null;
        public int Generation => Singleton<FirebaseUserDataManager>.HasInstance ? Singleton<FirebaseUserDataManager>.Instance.AccountDataGeneration : -1;
        public bool IsCurrent(string uid, int generation) { return ArenaOwnAppearanceCapture.IsCurrentIdentity(uid, generation); }
        /// <summary>
        /// Looked up again on every access from the current Uid and Generation.
        /// </summary>
        private ArenaLocalTransport local { get { return ArenaEntry.TransportFor(Uid, Generation); } }
        public event Action StateRefreshed { add { local.Refreshed += value; } remove { local.Refreshed -= value; } }
        /// <summary>
        /// Set before the coroutine starts and never cleared here, so warm-up runs at most once per
        /// instance.
        /// </summary>
        private bool chartWarmRequested;
        public void WarmBattleCharts() {
            if (chartWarmRequested || !Singleton<FirebaseFunctionsManager>.HasInstance) return;
            chartWarmRequested = true;
            string uid = Uid; int generation = Generation;
            Singleton<FirebaseFunctionsManager>.Instance.StartCoroutine(WarmBattleChartsNextFrame(uid, generation));
        }
        private IEnumerator WarmBattleChartsNextFrame(string uid, int generation) {
            // Waits a frame; capture errors are dropped, since the calculation callback in Request
            // captures again when it has no charts.
            yield return null;
            if (!IsCurrent(uid, generation)) yield break;
            try { ArenaClientChartCapture.CaptureShared(uid, generation); }
            catch (Exception) { }
        }
        public void Request(string endpoint,Dictionary<string,object> payload,string operation,Action<ArenaAccountBattleResponse> success,Action<string> failure){
            if(!Singleton<FirebaseFunctionsManager>.HasInstance){failure.Invoke(ArenaText.Get("Account/ConnectionNotReady"));return;}
            string uid=Uid; int generation=Generation;
            JObject charts=null; object raw;
            // Only a dev battle with a client command id captures charts up front, so a capture
            // failure is reported before sending; other requests capture in the calculation
            // callback.
            if(endpoint=="startArenaDevBattle" && payload.TryGetValue("commandId",out raw) && ArenaClientBattleTicket.IsClientCommand(raw as string)){
                try{charts=ArenaClientChartCapture.CaptureShared(uid,generation);}
                catch(Exception){failure.Invoke(ArenaText.Get("Account/ClientChartsNotReady"));return;}
            }
            FirebaseFunctionsManager manager=Singleton<FirebaseFunctionsManager>.Instance;
            ArenaClientBattlePipeline pipeline=new ArenaClientBattlePipeline(
                uid,()=>IsCurrent(uid,generation),local.Send,
                (ticket,ready,failed)=>{
                    try{JObject capturedCharts=charts??ArenaClientChartCapture.CaptureShared(uid,generation);manager.StartCoroutine(Calculate(ticket,capturedCharts,uid,generation,ready,failed));}
                    catch(Exception){failed.Invoke(ArenaText.Get("Account/ClientCalculationFailed"));}
                });
            pipeline.Request(endpoint,payload,operation,success,failure);
        }
        private IEnumerator Calculate(ArenaClientBattleTicket ticket,JObject charts,string uid,int generation,Action<JObject> success,Action<string> failure){
            // Decided on the main thread before the worker starts; a stale identity forces the
            // plain Calculate path.
            bool reconcileUnownedAvatars=IsCurrent(uid,generation) && ticket.CanUseDevLocalAvatarCompatibility(ArenaEnvironment.Current==ArenaEnvironmentStatus.Ready);
            // The result is converted to ArenaReplayData without type-name handling and with depth
            // capped at 24; a validation exception faults the task.
            Task<JObject> task=Task.Run(()=>{JObject result=reconcileUnownedAvatars?ticket.CalculateDevLocal(charts):ticket.Calculate(charts);ArenaReplayValidation.ValidateClient(result.ToObject<ArenaReplayData>(JsonSerializer.Create(new JsonSerializerSettings{TypeNameHandling=TypeNameHandling.None,MaxDepth=24})));return result;});
            while(!task.IsCompleted) yield return null;
            // An identity change is reported first, even if the task also failed.
            if(!IsCurrent(uid,generation)){failure.Invoke(ArenaText.Get("Account/Changed"));yield break;}
            // Reading Exception marks the fault as observed before the generic message is sent.
            if(task.IsCanceled || task.IsFaulted){var ignored=task.Exception;failure.Invoke(ArenaText.Get("Account/ClientCalculationFailed"));yield break;}
            success.Invoke(task.Result);
        }
    }
}
