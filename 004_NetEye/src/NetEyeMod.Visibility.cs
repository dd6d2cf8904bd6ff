/*
 * Keeps NPCs, remote players and property contents near the active camera origins rendered and
 * animated. It uses Harmony prefixes on the game's visibility and culling methods, a throttled
 * per-frame sweep and a one-shot snapshot reveal. Every path reads the shared ActiveCamOrigins
 * list and does nothing while it is empty. The prefixes take effect only after the TryPatch
 * methods have run. RevealNpcsForSnapshot records what it changed so RestoreSnapshotReveal can
 * undo it, and the restore skips anything the sweep's own tracking dictionaries already hold.
 */
using System;
using System.Reflection;
using HarmonyLib;                  // bundled with MelonLoader; used by the visibility/cull prefixes
using Il2CppFishNet.Object;
using Il2CppScheduleOne.Avatar;            // AvatarAppearance
using Il2CppScheduleOne.Avatar.Impostors;  // AvatarImpostor
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;            // MelonMod, MelonLogger
using UnityEngine;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;
using Property = Il2CppScheduleOne.Property.Property;

namespace NetEye
{
	public sealed partial class NetEyeMod : MelonMod
	{
		/// <summary>
		/// Installs the prefix at most once. _hostVisPatched is set whether the method is found,
		/// missing or the patch throws, so a failure is not retried on later calls.
		/// </summary>
		private void TryPatchHostVisibility()
		{
			if (_hostVisPatched) return;
			try {
				// Looked up by name through reflection, so a game build without this method gets a
				// debug message instead of a load failure.
				MethodInfo target = typeof(NetworkObject).GetMethod("SetRenderersVisible", BindingFlags.Instance | BindingFlags.Public);
				if (target == null) {
					if (_dbg) MelonLogger.Msg(LP + "TryPatchHostVisibility: NetworkObject.SetRenderersVisible not found.");
					_hostVisPatched = true;
					return;
				}
				MethodInfo prefix = typeof(NetEyeMod).GetMethod("SetRenderersVisible_Prefix", BindingFlags.Static | BindingFlags.NonPublic);
				HarmonyInstance.Patch(target, new HarmonyMethod(prefix));
				_hostVisPatched = true;
				if (_dbg) MelonLogger.Msg(LP + "Patched NetworkObject.SetRenderersVisible -- objects near active cams stay host-visible.");
			} catch (Exception ex) {
				if (_dbg) MelonLogger.Error($"{LP}TryPatchHostVisibility: {ex}");
				_hostVisPatched = true;
			}
		}

		// Objects inside the cam anchor radius are kept visible, unless the game itself hides the NPC.
		private static void SetRenderersVisible_Prefix(NetworkObject __instance, ref bool visible)
		{
			// Only hide requests are changed. The mod's own reveal calls raise _hostVisReentry
			// around SetRenderersVisible, and with no cam active there is nothing to keep visible.
			if (visible) return;
			if (_hostVisReentry) return;
			if (ActiveCamOrigins.Count == 0) return;
			try {
				Transform tr = __instance.transform;
				if (tr == null) return;
				Vector3 pos = tr.position;
				for (int c = 0; c < ActiveCamOrigins.Count; c++) {
					// Compares squared distances to avoid a square root. An object 10 m from an
					// origin gives 100, which is checked against the squared radius, and the first
					// origin within range decides.
					if ((pos - ActiveCamOrigins[c]).sqrMagnitude <= CAM_ANCHOR_RADIUS_SQ) {
						try {
							NPC npc = __instance.GetComponent<NPC>();
							// An NPC the game is hiding itself (inside a building or flagged not
							// visible) stays hidden. A failing component lookup is swallowed and
							// falls through to forcing it visible.
							if (npc != null && NpcHiddenByGame(npc)) return;
						} catch { }
						// Rewriting the ref argument makes the original method run as a show call
						// instead. The prefix returns void, so the original always still runs.
						visible = true;
						return;
					}
				}
			} catch { }
		}

		/// <summary>
		/// Same one-time install as TryPatchHostVisibility, here for the property cull switch, with
		/// the flag set on every outcome.
		/// </summary>
		private void TryPatchContentCulling()
		{
			if (_contentCullPatched) return;
			try {
				MethodInfo target = typeof(Property).GetMethod("SetContentCulled", BindingFlags.Instance | BindingFlags.Public);
				if (target == null) {
					if (_dbg) MelonLogger.Msg(LP + "TryPatchContentCulling: Property.SetContentCulled not found.");
					_contentCullPatched = true;
					return;
				}
				MethodInfo prefix = typeof(NetEyeMod).GetMethod("SetContentCulled_Prefix", BindingFlags.Static | BindingFlags.NonPublic);
				HarmonyInstance.Patch(target, new HarmonyMethod(prefix));
				_contentCullPatched = true;
				if (_dbg) MelonLogger.Msg(LP + "Patched Property.SetContentCulled -- plot contents near active cams stay visible.");
			} catch (Exception ex) {
				if (_dbg) MelonLogger.Error($"{LP}TryPatchContentCulling: {ex}");
				_contentCullPatched = true;
			}
		}

		// Property contents inside the property cam radius are never culled.
		private static void SetContentCulled_Prefix(Property __instance, ref bool culled)
		{
			// Only cull requests are overridden. Unculling passes straight through.
			if (!culled) return;
			if (ActiveCamOrigins.Count == 0) return;
			try {
				Transform tr = __instance.transform;
				if (tr == null) return;
				Vector3 pos = tr.position;
				for (int c = 0; c < ActiveCamOrigins.Count; c++) {
					// Uses the property radius rather than the cam anchor radius used for NPCs.
					if ((pos - ActiveCamOrigins[c]).sqrMagnitude <= PROPERTY_CAM_RADIUS_SQ) {
						culled = false;
						return;
					}
				}
			} catch { }
		}

		/// <summary>
		/// Unculls every owned property within the property radius of origin right away, instead of
		/// waiting for the game's next cull call. Each property is guarded on its own, so one that
		/// throws does not stop the loop.
		/// </summary>
		internal static void UncullPropertiesNear(Vector3 origin)
		{
			try {
				var owned = Property.OwnedProperties;
				if (owned == null) return;
				for (int i = 0; i < owned.Count; i++) {
					Property prop = owned[i];
					if (prop == null) continue;
					Transform tr;
					try { tr = prop.transform; } catch { continue; }
					if (tr == null) continue;
					if ((tr.position - origin).sqrMagnitude > PROPERTY_CAM_RADIUS_SQ) continue;
					// Passes false, so the SetContentCulled prefix returns at once and does not
					// intervene.
					try { prop.SetContentCulled(false); } catch { }
				}
			} catch { }
		}

		// Shows the full body meshes and hides the impostor.
		private static void RevealAvatarBody(Avatar av)
		{
			// Shows the body container, body and face renderers and hides the impostor. Any
			// exception ends the remaining steps silently, so a partial reveal is possible.
			if (av == null) return;
			try {
				Transform body = av.BodyContainer;
				if (body != null) {
					GameObject go = body.gameObject;
					if (go != null && !go.activeSelf) go.SetActive(true);
				}
				av.SetVisible(true);
				AvatarAppearance app = av.Appearance;
				if (app != null) {
					var bm = app._bodyMeshes;
					if (bm != null) {
						for (int k = 0; k < bm.Length; k++) {
							var r = bm[k];
							// Clears forceRenderingOff as well as setting enabled, since either
							// one alone can keep a renderer from drawing.
							if (r != null) { r.enabled = true; r.forceRenderingOff = false; }
						}
					}
					var fm = app._faceMesh;
					if (fm != null) { fm.enabled = true; fm.forceRenderingOff = false; }
				}
				AvatarImpostor imp = av._impostor;
				if (imp != null) {
					GameObject igo = imp.gameObject;
					if (igo != null && igo.activeSelf) igo.SetActive(false);
				}
			} catch { }
		}

		// Puts the game's own cull state back on an avatar.
		internal static void RestoreAvatarCull(Avatar av)
		{
			// Re-hides the body and re-enables the impostor only when the game still reports the
			// avatar as culled. Otherwise the revealed body is left as is. RefreshAnimatorActive
			// then lets the animation component settle its animator state.
			if (av == null) return;
			try {
				if (av.IsCulled) {
					Transform body = av.BodyContainer;
					if (body != null) body.gameObject.SetActive(false);
					AvatarImpostor imp = av._impostor;
					if (imp != null) imp.Enable();
				}
				AvatarAnimation anim = av.Animation;
				if (anim != null) anim.RefreshAnimatorActive();
			} catch { }
		}

		/// <summary>
		/// A null NPC counts as hidden so callers skip it. Each flag is read in its own try, so a
		/// read that throws counts as not hidden for that check.
		/// </summary>
		internal static bool NpcHiddenByGame(NPC npc)
		{
			if (npc == null) return true;
			try { if (npc.isInBuilding) return true; } catch { }
			try { if (!npc.isVisible) return true; } catch { }
			return false;
		}

		// One-shot reveal around a snapshot origin; undone by RestoreSnapshotReveal.
		internal static void RevealNpcsForSnapshot(Vector3 origin)
		{
			try {
				var all = NPCManager.NPCRegistry;
				if (all != null) {
					int total = all.Count;
					for (int i = 0; i < total; i++) {
						NPC npc = all[i];
						if (npc == null) continue;
						Transform tr;
						try { tr = npc.transform; } catch { continue; }
						if (tr == null) continue;
						if ((tr.position - origin).sqrMagnitude > CAM_ANCHOR_RADIUS_SQ) continue;
						if (NpcHiddenByGame(npc)) continue;
						// Set around the mod's own show calls so the SetRenderersVisible prefix
						// stays out of them. The finally block clears it even if the reveal
						// throws.
						_hostVisReentry = true;
						try {
							try {
								NetworkObject no = npc.NetworkObject;
								if (no != null) no.SetRenderersVisible(true, true);
								npc.SetVisible(true, false);
								Avatar av = npc.Avatar;
								if (av != null) {
									RevealAvatarBody(av);
									// Recorded so RestoreSnapshotReveal can put the game's cull
									// state back afterwards.
									_snapRevealAvatars.Add(av);
									RevealAnimForSnapshot(av.Animation);
								}
							} catch { }
						} finally {
							_hostVisReentry = false;
						}
					}
				}
			} catch { }

			// Remote players get the same reveal without the hidden-by-game test. The local player
			// is skipped, and so is any player whose IsLocalPlayer read throws.
			try {
				var plv = Player.PlayerList;
				if (plv == null) return;
				int pn = plv.Count;
				for (int pi = 0; pi < pn; pi++) {
					Player pl = plv[pi];
					if (pl == null) continue;
					bool loc; try { loc = pl.IsLocalPlayer; } catch { continue; }
					if (loc) continue;
					Transform tr;
					try { tr = pl.transform; } catch { continue; }
					if (tr == null) continue;
					if ((tr.position - origin).sqrMagnitude > CAM_ANCHOR_RADIUS_SQ) continue;
					_hostVisReentry = true;
					try {
						try {
							NetworkObject no = pl.NetworkObject;
							if (no != null) no.SetRenderersVisible(true, true);
							pl.SetVisible(true, false);
							Avatar av = pl.Avatar;
							// RevealAvatarBody handles a null avatar itself, so it is called
							// before the null checks that guard the tracking.
							RevealAvatarBody(av);
							if (av != null) _snapRevealAvatars.Add(av);
							if (av != null) RevealAnimForSnapshot(av.Animation);
						} catch { }
					} finally {
						_hostVisReentry = false;
					}
				}
			} catch { }
		}

		/// <summary>
		/// Enables the animator and the animation component and forces AlwaysAnimate. Update(0f)
		/// then evaluates the pose immediately without advancing time, so the snapshot shows a
		/// posed body.
		/// </summary>
		private static void RevealAnimForSnapshot(AvatarAnimation anim)
		{
			if (anim == null) return;
			try {
				Animator ac = anim._animator;
				if (ac != null && !ac.enabled) ac.enabled = true;
			} catch { }
			try {
				if (!anim.enabled) anim.enabled = true;
			} catch { }
			try {
				Animator ac = anim._animator;
				if (ac != null) {
					if (ac.cullingMode != AnimatorCullingMode.AlwaysAnimate) {
						// The previous mode is stored as an int only when it is changed, so the
						// restore touches only animators this method altered.
						_snapRevealAnims.Add((ac, (int)ac.cullingMode));
						ac.cullingMode = AnimatorCullingMode.AlwaysAnimate;
					}
					ac.Update(0f);
				}
			} catch { }
		}

		internal static void RestoreSnapshotReveal()
		{
			// Nothing was revealed, so Instance is not needed.
			if (_snapRevealAvatars.Count == 0 && _snapRevealAnims.Count == 0) return;
			NetEyeMod mod = Instance;
			try {
				for (int i = 0; i < _snapRevealAnims.Count; i++) {
					(Animator, int) ovr = _snapRevealAnims[i];
					try {
						if (ovr.Item1 == null) continue;
						// The sweep has recorded this animator's original mode and will restore it
						// itself. Restoring here would fight the sweep's AlwaysAnimate.
						if (mod != null && mod._animatorCullMode.ContainsKey(ovr.Item1)) continue; // sweep owns this one
						ovr.Item1.cullingMode = (AnimatorCullingMode)ovr.Item2;
					} catch { }
				}
				for (int i = 0; i < _snapRevealAvatars.Count; i++) {
					Avatar av = _snapRevealAvatars[i];
					try {
						if (av == null) continue;
						AvatarAnimation anim = av.Animation;
						if (anim != null && mod != null && mod._animUnculled.ContainsKey(anim)) continue; // sweep owns cull-only restore
						if (mod != null && mod._sweepRevealed.ContainsKey(av.Pointer)) continue; // sweep owns visual-only restore
						// Reached only for avatars the sweep is not tracking, so only
						// snapshot-only reveals are re-culled here.
						RestoreAvatarCull(av);
					} catch { }
				}
			} catch {
			} finally {
				// Both lists are cleared in finally so a failed restore cannot leave entries
				// behind for the next snapshot.
				_snapRevealAvatars.Clear();
				_snapRevealAnims.Clear();
			}
		}


		// Keeps NPCs and remote players near the active cams visible and animated; releases those that left the radius.
		private void SweepNpcVisibilityNearCams()
		{
			// With no active cams everything still tracked is released. This runs on every call,
			// before the throttle.
			if (ActiveCamOrigins.Count == 0) {
				if (_animUnculled.Count > 0) ReleaseAnimUncull(null);
				if (_sweepRevealed.Count > 0) ReleaseSweepReveal(true);
				return;
			}
			// Runs at most about three times a second. Unscaled time keeps the sweep going while
			// the game's time scale is paused.
			if (Time.unscaledTime - _lastNpcSweep < 0.33f) return;
			_lastNpcSweep = Time.unscaledTime;
			// Rebuilt each sweep by TrackSweepReveal with the avatar pointers seen near a cam this
			// tick.
			_sweepNearTick.Clear();

			// Animation defaults to on when the preference is missing.
			bool animateNpcs = _prefAnimateNpcs?.Value ?? true;
			if (!animateNpcs) {
				// Animation disabled means every animator uncull is released, and _animNearTick is
				// left alone because it is not passed on.
				if (_animUnculled.Count > 0) ReleaseAnimUncull(null);
			} else {
				_animNearTick.Clear();
			}
			try {
				var all = NPCManager.NPCRegistry;
				if (all == null) {
					if (_dbg && Time.unscaledTime - _lastNpcLog > 1f) { _lastNpcLog = Time.unscaledTime; MelonLogger.Msg(LP + "[NpcSweep] NPCRegistry is null."); }
					return;
				}
				int total = all.Count;
				int near = 0;
				int fixedCount = 0;
				int skippedNoNob = 0;
				int hiddenByGame = 0;
				// These values describe only the nearest near NPC and are filled only when debug
				// logging is on.
				float nearestDist = float.MaxValue;
				bool nVisible = false, nGoActive = false;
				bool nAvatar = false, nFace = false, nImp = false, nImpSet = false;
				bool nImpGoActive = false;
				int nBodyR = -1, nBodyOn = -1, nLodGroups = -1;
				bool nCullAllowed = false, nAnimCulled = false, nAnimOn = false;

				for (int i = 0; i < total; i++) {
					NPC npc = all[i];
					if (npc == null) continue;
					Transform tr = npc.transform;
					if (tr == null) continue;
					Vector3 pos = tr.position;
					float bestSq = float.MaxValue;
					// Keeps the smallest squared distance over all origins. Distances of 400 and
					// 2500 keep 400, i.e. 20 m.
					for (int c = 0; c < ActiveCamOrigins.Count; c++) {
						float s = (pos - ActiveCamOrigins[c]).sqrMagnitude;
						if (s < bestSq) bestSq = s;
					}
					if (bestSq > CAM_ANCHOR_RADIUS_SQ) continue;
					if (NpcHiddenByGame(npc)) { hiddenByGame++; continue; }

					near++;
					float d = Mathf.Sqrt(bestSq);
					if (d < nearestDist) {
						nearestDist = d;
						if (_dbg) {
							try { nVisible = npc.isVisible; } catch { }
							try { nGoActive = npc.gameObject.activeInHierarchy; } catch { }
							try {
								Avatar av2 = npc.Avatar;
								nAvatar = av2 != null;
								nBodyR = -1; nBodyOn = -1;
								nFace = false;
								nImp = false; nImpGoActive = false; nImpSet = false;
								nLodGroups = -1;
								if (av2 != null) {
									AvatarAppearance app = av2.Appearance;
									var bm = app != null ? app._bodyMeshes : null;
									if (bm != null) { nBodyR = bm.Length; nBodyOn = 0; for (int k = 0; k < bm.Length; k++) { var r = bm[k]; if (r != null && r.enabled) nBodyOn++; } }
									var fm = app != null ? app._faceMesh : null;
									if (fm != null) nFace = fm.enabled;
									var imp = av2._impostor;
									nImp = imp != null;
									if (imp != null) { try { nImpGoActive = imp.gameObject.activeSelf; } catch { } try { nImpSet = imp._impostorSet; } catch { } }
									var lgs = av2.GetComponentsInChildren<LODGroup>(true);
									nLodGroups = lgs != null ? lgs.Length : 0;
									AvatarAnimation anim2 = av2.Animation;
									if (anim2 != null) {
										nCullAllowed = av2.IsCulled;
										try { var ac = anim2._animator; nAnimCulled = ac != null && !ac.enabled; } catch { }
										nAnimOn = anim2.enabled;
									}
								}
							} catch { }
						}
					}

					_hostVisReentry = true;
					try {
						try {
							NetworkObject no = npc.NetworkObject;
							// Counts NPCs without a NetworkObject for the log line. Their avatar
							// is still revealed below.
							if (no != null) no.SetRenderersVisible(true, true); else skippedNoNob++;
							npc.SetVisible(true, false);
							Avatar av = npc.Avatar;
							if (av != null) {
								RevealAvatarBody(av);
								TrackSweepReveal(av);
								if (animateNpcs) {
									AvatarAnimation anim = av.Animation;
									if (anim != null) {
										// Marks this animation as unculled by the sweep, which
										// RestoreSnapshotReveal checks before restoring.
										if (!_animUnculled.ContainsKey(anim)) _animUnculled[anim] = true;
										Animator ac = anim._animator;
										if (ac != null && !ac.enabled) ac.enabled = true;
										if (!anim.enabled) anim.enabled = true;
										_animNearTick.Add(anim);
										// The original cull mode is captured only on the first
										// sweep. Later sweeps would otherwise record the
										// AlwaysAnimate the mod set itself.
										try { var acAll = anim._animator; if (acAll != null) { if (!_animatorCullMode.ContainsKey(acAll)) _animatorCullMode[acAll] = (int)acAll.cullingMode; if (acAll.cullingMode != AnimatorCullingMode.AlwaysAnimate) acAll.cullingMode = AnimatorCullingMode.AlwaysAnimate; } } catch { }
									}
								}
							}
						} catch { }
					} finally {
						_hostVisReentry = false;
					}
					// Counts every near, not-hidden NPC, even one whose reveal steps threw.
					fixedCount++;
				}

				// Remote players near the cams get the same treatment.
				try {
				var plv = Player.PlayerList;
				if (plv != null) {
				int pn = plv.Count;
				for (int pi = 0; pi < pn; pi++) {
				Player pl = plv[pi];
				if (pl == null) continue;
				bool loc; try { loc = pl.IsLocalPlayer; } catch { continue; }
				if (loc) continue;
				Transform tr;
				try { tr = pl.transform; } catch { continue; }
				if (tr == null) continue;
				Vector3 pos = tr.position;
				float bestSq = float.MaxValue;
				for (int c = 0; c < ActiveCamOrigins.Count; c++) { float s = (pos - ActiveCamOrigins[c]).sqrMagnitude; if (s < bestSq) bestSq = s; }
				if (bestSq > CAM_ANCHOR_RADIUS_SQ) continue;
				_hostVisReentry = true;
				try {
				try {
				NetworkObject no = pl.NetworkObject;
				if (no != null) no.SetRenderersVisible(true, true);
				pl.SetVisible(true, false);
				Avatar av = pl.Avatar;
				RevealAvatarBody(av);
				if (av != null) TrackSweepReveal(av);
				if (animateNpcs && av != null) {
				AvatarAnimation anim = av.Animation;
				if (anim != null) {
				if (!_animUnculled.ContainsKey(anim)) _animUnculled[anim] = true;
				Animator ac = anim._animator;
				if (ac != null && !ac.enabled) ac.enabled = true;
				if (!anim.enabled) anim.enabled = true;
				_animNearTick.Add(anim);
				try {
				var acAll = anim._animator;
				if (acAll != null) {
				if (!_animatorCullMode.ContainsKey(acAll)) _animatorCullMode[acAll] = (int)acAll.cullingMode;
				if (acAll.cullingMode != AnimatorCullingMode.AlwaysAnimate) acAll.cullingMode = AnimatorCullingMode.AlwaysAnimate;
				}
				} catch { }
				}
				}
				} catch { }
				} finally {
				_hostVisReentry = false;
				}
				}
				}
				} catch { }

				// Receives the animations seen near a cam this tick and runs only after both
				// loops, so remote players are included in that set.
				if (animateNpcs) ReleaseAnimUncull(_animNearTick);
				// Called after all near avatars have been added to _sweepNearTick for this tick.
				if (_sweepRevealed.Count > 0) ReleaseSweepReveal(false);

				// Log-only NPC-count diagnostic (not a sweep gate).
				if (_dbg && Time.unscaledTime - _lastNpcLog > 1f) {
					_lastNpcLog = Time.unscaledTime;
					// Distance from the main camera to the nearest origin, left at -1 when there
					// is no camera.
					float playerDist = -1f;
					try {
						Camera mc = Camera.main;
						if (mc != null) {
							Vector3 cp = mc.transform.position;
							float best = float.MaxValue;
							for (int c = 0; c < ActiveCamOrigins.Count; c++) {
								float s = (cp - ActiveCamOrigins[c]).sqrMagnitude;
								if (s < best) best = s;
							}
							if (best < float.MaxValue) playerDist = Mathf.Sqrt(best);
						}
					} catch { }
					MelonLogger.Msg($"{LP}[NpcSweep] origins={ActiveCamOrigins.Count} reg={total} near={near} fixed={fixedCount} hiddenByGame={hiddenByGame} noNob={skippedNoNob} playerDist={playerDist:F0}m | nearest={nearestDist:F1}m vis={nVisible} act={nGoActive} av={nAvatar} body={nBodyOn}/{nBodyR} face={nFace} imp={nImp}/r{nImpGoActive}/t{nImpSet} lods={nLodGroups} | anim culled={nAnimCulled} allow={nCullAllowed} compOn={nAnimOn} tracked={_animUnculled.Count}");
				}
			} catch (Exception ex) {
				if (_dbg) MelonLogger.Error($"{LP}SweepNpcVisibilityNearCams: {ex}");
			}
		}

		/// <summary>
		/// Keys avatars by their native pointer and skips a zero pointer. The first wrapper stored
		/// for a pointer is kept, and later sweeps only mark it near again.
		/// </summary>
		private void TrackSweepReveal(Avatar av)
		{
			try {
				if (av == null) return;
				IntPtr p = av.Pointer;
				if (p == IntPtr.Zero) return;
				_sweepNearTick.Add(p);
				if (!_sweepRevealed.ContainsKey(p)) _sweepRevealed[p] = av;
			} catch { }
		}
	}
}
