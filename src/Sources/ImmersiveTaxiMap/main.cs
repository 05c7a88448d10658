/*
 * Shows taxi job locations as 3D pins on a map texture on the car's sun visor. Update finds the
 * job object and visor by scene path, swaps in a map.png texture loaded at startup, and every 3
 * seconds reads the pickup or drop-off target from the taxi job's PlayMaker state machine. The
 * target's world X/Z is mapped linearly onto a small rectangle in the visor's local space, where a
 * red pin is placed each frame. An optional blue pin does the same for the player while they are
 * near the visor. Scene loads clear the per-scene references so everything is rebuilt lazily.
 */
using System;
using System.IO;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using HutongGames.PlayMaker;

namespace ImmersiveTaxiMap
{
    [BepInPlugin("com.zalbenia.immersivetaximap", "ImmersiveTaxiMap", "1.1.0")]
    public class ImmersiveTaxiMap : BaseUnityPlugin
    {
        // konfiguracje
        private ConfigEntry<bool> _cfgShowPlayerMarker;

        // markery
        private GameObject _playerBlueMarker;
        // fsm
        private PlayMakerFSM _taxiWalkerFSM;
        private GameObject _jobParent;
        private Transform _targetTransform;
        private GameObject _visor;

        /// <summary>
        /// Starts at 0 so the first destination scan runs on the first frame the job object is
        /// found.
        /// </summary>
        private float _nextScanTime = 0f;

        // znaczniki na rzeczywistej mapie
        private GameObject _redDotMarker;
        private const float MarkerHeightY = 0.1916f;
        private const float MarkerScale = 0.005f;

        private Texture2D _customMapTexture;
        /// <summary>
        /// Set after one swap attempt per scene, even if no material matched, so the material scan
        /// is not repeated every frame.
        /// </summary>
        private bool _textureReplaced = false;

        // kordy bliskie mapie
        private const float LocalMapLeftX = 0.3969995f;
        /// <summary>
        /// Left X is larger than right X, so local X falls as world X rises and the map is mirrored
        /// on that axis relative to world space.
        /// </summary>
        private const float LocalMapRightX = 0.2540014f;
        private const float LocalMapTopZ = 1.015499f;
        private const float LocalMapBottomZ = 0.9204959f;

        // kordy swiata
        private const float WorldMinX = -1827.31f;
        /// <summary>
        /// World bounds map to the visor rectangle: world x at the midpoint 220.365 gives normX 0.5
        /// and local x (0.3969995 + 0.2540014) / 2 ≈ 0.3255.
        /// </summary>
        private const float WorldMaxX = 2268.04f;
        private const float WorldMinZ = -1517.34f;
        private const float WorldMaxZ = 1786.16f;

        private void Awake()
        {
            Logger.LogInfo("Immersive Taxi Map Init");

            _cfgShowPlayerMarker = Config.Bind("General", "ShowPlayerMarker", false,
                "If true, display a blue pin indicating the player's position on the map.");

            LoadResources();
        }

        /// <summary>
        /// Unity calls this after a scene load; the old pin objects and target belong to the
        /// previous scene, so nulling them makes Update recreate pins and reapply the texture.
        /// </summary>
        private void OnLevelWasLoaded(int level)
        {
            _targetTransform = null;
            _redDotMarker = null;
            _jobParent = null;
            _playerBlueMarker = null;
            _textureReplaced = false;
        }

        private void Update()
        {
            if (_jobParent == null || _visor == null)
            {
                // Until the job object exists, the method returns here, so none of the later
                // steps, including hiding pins, run.
                _jobParent = GameObject.Find("JOBS/TAXIJOB");
                if (_jobParent == null)
                    return;


                // If this path is missing, both finds repeat every frame because _visor stays
                // null.
                _visor = GameObject.Find("JOBS/TAXIJOB/MACHTWAGEN/LOD/SunflapLeft/Pivot/sunflap");
            }

            if (!_textureReplaced && _customMapTexture != null)
            {
                ApplyCustomMap();
            }

            if (_targetTransform != null)
            {
                UpdateMarkerPosition(_targetTransform.position);
            }
            else if (_redDotMarker != null && _redDotMarker.activeSelf)
            {
                _redDotMarker.SetActive(false);
            }

            // ukrywaj marker jak odlegosc od visora jest za wieksza niz 3 metry
            if (_cfgShowPlayerMarker.Value)
            {
                GameObject playerObj = GameObject.Find("PLAYER");
                if (playerObj != null && _visor != null)
                {
                    // Squared distance is compared with 9, which is 3 squared, to avoid a square
                    // root each frame.
                    float sqrDistToVisor = (playerObj.transform.position - _visor.transform.position).sqrMagnitude;
                    if (sqrDistToVisor < 9.0)
                        UpdatePlayerMarkerPosition(playerObj.transform.position);
                    else if (_playerBlueMarker != null && _playerBlueMarker.activeSelf)
                        _playerBlueMarker.SetActive(false);

                }
            }
            else if (_playerBlueMarker != null && _playerBlueMarker.activeSelf)
            {
                _playerBlueMarker.SetActive(false);
            }

            // The FSM lookup is throttled to every 3 seconds, while the pin still follows the
            // cached transform every frame.
            if (Time.time >= _nextScanTime)
            {
                _nextScanTime = Time.time + 3.0f;
                FindDestination();
            }
        }


        private void ApplyCustomMap()
        {
            if (_visor == null) return;

            Renderer visorRenderer = _visor.GetComponent<Renderer>();
            if (visorRenderer == null) return;

            // iteruj po materialach wizjera i podmien tekstura na map.png
            Material[] materials = visorRenderer.materials;
            for (int i = 0; i < materials.Length; i++)
            {
                Texture tex = materials[i].mainTexture;

                // A material with no texture gets "null" as its name, which never contains "map",
                // so it is skipped without a null dereference.
                string texName = tex != null ? tex.name.ToLower() : "null";

                if (texName.Contains("map"))
                {
                    Logger.LogInfo(string.Format("change texture on index [{0}] (found {1})", i,texName));
                    materials[i].mainTexture = _customMapTexture;
                }
            }

            visorRenderer.materials = materials;
            _textureReplaced = true;
        }

        private void LoadResources()
        {
            try
            {
                string pluginDir = Path.Combine(Paths.PluginPath, "immersivetaximap");
                string mapPath = Path.Combine(pluginDir, "map.png");

                if (File.Exists(mapPath))
                {
                    byte[] fileData = File.ReadAllBytes(mapPath);
                    // The 2x2 size is only a placeholder; LoadImage resizes the texture to the
                    // PNG's dimensions.
                    _customMapTexture = new Texture2D(2, 2);
                    _customMapTexture.LoadImage(fileData);

                    _customMapTexture.filterMode = FilterMode.Bilinear;
                    // Clamp keeps bilinear sampling at the map's edges from blending in texels
                    // from the opposite side.
                    _customMapTexture.wrapMode = TextureWrapMode.Clamp;

                    Logger.LogInfo("map.png loaded to memory.");
                }
                else
                {
                    Logger.LogWarning("file map not found: " + mapPath);
                }
            }
            catch (Exception ex)
            {
                // On failure _customMapTexture stays null, so Update never tries the texture swap.
                Logger.LogError("error load resources: " + ex.Message);
            }
        }



        private void UpdatePlayerMarkerPosition(Vector3 worldPos)
        {
            // The pin is created lazily; if the visor is not found yet, CreatePinModel returns
            // null and creation is retried next frame.
            if (_playerBlueMarker == null)
            {
                _playerBlueMarker = CreatePinModel("PlayerMapPin", new Color(0.1f, 0.1f, 0.8f));
                if (_playerBlueMarker == null) return;
            }

            if (!_playerBlueMarker.activeSelf) _playerBlueMarker.SetActive(true);

            // Clamp01 pins positions outside the world bounds to the map's edge, so the marker
            // never leaves the map rectangle.
            float normX = Mathf.Clamp01(Mathf.InverseLerp(WorldMinX, WorldMaxX, worldPos.x));
            float normZ = Mathf.Clamp01(Mathf.InverseLerp(WorldMinZ, WorldMaxZ, worldPos.z));

            float localX = Mathf.Lerp(LocalMapLeftX, LocalMapRightX, normX);
            float localZ = Mathf.Lerp(LocalMapBottomZ, LocalMapTopZ, normZ);

            _playerBlueMarker.transform.localPosition = new Vector3(localX, MarkerHeightY, localZ);
        }

        /// <summary>
        /// Uses the same world-to-visor mapping as the player pin, but with a red pin for the job
        /// target.
        /// </summary>
        private void UpdateMarkerPosition(Vector3 worldTarget)
        {
            if (_redDotMarker == null)
            {
                _redDotMarker = CreatePinModel("immersivemappin", new Color(0.8f, 0.1f, 0.1f));
                if (_redDotMarker == null) return;
            }

            if (!_redDotMarker.activeSelf) _redDotMarker.SetActive(true);

            float normX = Mathf.Clamp01(Mathf.InverseLerp(WorldMinX, WorldMaxX, worldTarget.x));
            float normZ = Mathf.Clamp01(Mathf.InverseLerp(WorldMinZ, WorldMaxZ, worldTarget.z));

            float localX = Mathf.Lerp(LocalMapLeftX, LocalMapRightX, normX);
            float localZ = Mathf.Lerp(LocalMapBottomZ, LocalMapTopZ, normZ);

            _redDotMarker.transform.localPosition = new Vector3(localX, MarkerHeightY, localZ);
        }

        private GameObject CreatePinModel(string name, Color mainColor)
        {
            // Pins are parented to the visor so localPosition is in the map's own coordinate
            // space; with no visor there is nothing to attach to.
            if (_visor == null) return null;

            // parent do wizjera i korekta rotacji, skali
            GameObject markerRoot = new GameObject(name);
            markerRoot.transform.SetParent(_visor.transform, false);
            // The root is rotated 90° about X and the parts are spread along local Z at 0.3 to
            // 1.2, so in the visor's frame the pin stands up from the map surface. MarkerScale
            // 0.005 shrinks the 1.2-unit pin to about 0.006 units.
            markerRoot.transform.localEulerAngles = new Vector3(90, 0, 0);
            markerRoot.transform.localScale = new Vector3(MarkerScale, MarkerScale, MarkerScale);

            // tworz material
            Material colorMat = new Material(Shader.Find("Legacy Shaders/Diffuse")); colorMat.color = mainColor;
            // Each pin gets its own material pair, so the red and blue pins do not share colours.
            Material chromeMat = new Material(Shader.Find("Legacy Shaders/Specular")); chromeMat.color = new Color(0.8f, 0.8f, 0.8f);

            // czesci szpilki
            CreatePinPart(markerRoot, chromeMat, new Vector3(0, 0f, 0.3f), new Vector3(0.1f, 0.3f, 0.1f));
            CreatePinPart(markerRoot, colorMat, new Vector3(0, 0f, 0.6f), new Vector3(0.6f, 0.05f, 0.6f));
            CreatePinPart(markerRoot, colorMat, new Vector3(0, 0f, 0.9f), new Vector3(0.4f, 0.3f, 0.4f));
            CreatePinPart(markerRoot, colorMat, new Vector3(0, 0f, 1.2f), new Vector3(0.6f, 0.05f, 0.6f));

            Logger.LogInfo("3D Pin '" + name + "' created.");

            return markerRoot;
        }

        private void CreatePinPart(GameObject parent, Material mat, Vector3 localPos, Vector3 localScale)
        {
            GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // Cube primitives come with a BoxCollider; removing it keeps the pin out of physics.
            // Destroy takes effect at the end of the frame.
            UnityEngine.Object.Destroy(part.GetComponent<Collider>());
            part.transform.SetParent(parent.transform, false);
            part.GetComponent<Renderer>().material = mat;

            // rotacja czesci szpilki
            part.transform.localEulerAngles = new Vector3(90, 0, 0);
            part.transform.localPosition = localPos;
            part.transform.localScale = localScale;
        }

        private void TaxiWalkerInit()
        {
            // Cached after the first match, so the child search runs only until the FSM is found.
            if (_taxiWalkerFSM != null) return;

            // Passing true includes inactive children, so the FSM is found even while its object
            // is disabled. Only the first object named TaxiWalker with an FSM named Logic is used.
            foreach (var fsm in _jobParent.GetComponentsInChildren<PlayMakerFSM>(true))
            {
                if (fsm.gameObject.name == "TaxiWalker" && fsm.FsmName == "Logic")
                {
                    _taxiWalkerFSM = fsm;
                    break;
                }
            }
        }

        private void FindDestination()
        {
            // TaxiWalkerInit dereferences _jobParent, so this guard must come first.
            if (_jobParent == null)
                return;

            TaxiWalkerInit();
            if (_taxiWalkerFSM == null)
            {
                _targetTransform = null;
                return;
            }

            string activeState = _taxiWalkerFSM.ActiveStateName;

            string targetVariableName = "";

            // The passenger check runs first, so a state name matching both lists, such as one
            // containing both "door" and "Pay", resolves to PickupPoint.
            bool isFindingPassenger = activeState.Contains("Distance") ||
                                              activeState.Contains("Towards") ||
                                              activeState.Contains("door") ||
                                              activeState == "State 2";

            bool isTakingToDest = activeState == "State 3" ||
                                  activeState == "State 6" ||
                                  activeState == "State 7" ||
                                  activeState == "State 9" ||
                                  activeState.Contains("mass") ||
                                  activeState.Contains("Pay") ||
                                  activeState.Contains("money");

            if (isFindingPassenger)
            {
                targetVariableName = "PickupPoint";
            }
            else if (isTakingToDest)
            {
                targetVariableName = "DropOffPoint";
            }
            else
            {
                // In any other state the target is cleared, so Update hides the red pin on the
                // next frame.
                _targetTransform = null;
                return;
            }

            FsmGameObject fsmGameObject = _taxiWalkerFSM.FsmVariables.GetFsmGameObject(targetVariableName);

            if (fsmGameObject != null && fsmGameObject.Value != null)
            {
                // The comparison only keeps the log to target changes rather than every 3-second
                // scan; the assignment below happens either way.
                if (_targetTransform != fsmGameObject.Value.transform)
                {
                    Logger.LogInfo("new target [" + targetVariableName + "]: " + fsmGameObject.Value.name);
                }
                _targetTransform = fsmGameObject.Value.transform;
            }
            else
            {
                // A missing variable or an empty variable value also clears the target and hides
                // the pin.
                _targetTransform = null;
            }
        }
    }
}
