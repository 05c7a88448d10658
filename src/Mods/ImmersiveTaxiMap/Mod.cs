/*
 * Draws pins on the in-car map of the taxi job: a red pin for the current taxi target and,
 * optionally, a blue pin for the player. Every frame, OnUpdate notices level changes and clears
 * cached references. It then finds the job root and the sunflap object again and swaps in the map
 * texture once per level. Every three seconds, FindDestination reads the TaxiWalker "Logic"
 * PlayMaker FSM to get the target transform. Both pins go through SetMarkerLocalPos, which maps
 * world X/Z onto a rectangle in the sunflap's local space.
 */
using System.IO;
using HutongGames.PlayMaker;
using MelonLoader;
using UnityEngine;
using MelonLoader.Utils;

[assembly: MelonInfo(typeof(ImmersiveTaxiMap.ImmersiveTaxiMapMod), "ImmersiveTaxiMap", "1.1.0", "zalbenia")]

namespace ImmersiveTaxiMap
{
    public class ImmersiveTaxiMapMod : MelonMod
    {
        /// <summary>
        /// Cached by TaxiWalkerInit and cleared on a level change, so it is looked up again under
        /// the new job root.
        /// </summary>
        private PlayMakerFSM _taxiWalkerFSM;
        private GameObject _jobParent;
        private Transform _targetTransform;
        private GameObject _visor;
        /// <summary>
        /// Starts at 0, so the first scan runs on the first frame that gets past the job lookup. It
        /// is not reset on a level change.
        /// </summary>
        private float _nextScanTime = 0f;
        /// <summary>
        /// An impossible level index, so the first OnUpdate always counts as a level change and
        /// runs ResetModState.
        /// </summary>
        private int _lastLevelIndex = -999;
        private MelonPreferences_Category _prefsCategory;
        private MelonPreferences_Entry<bool> _cfgShowPlayerMarker;
        private GameObject _redDotMarker;
        private GameObject _playerBlueMarker;
        /// <summary>
        /// The pin's fixed local Y on the sunflap and the uniform scale CreatePinModel gives the
        /// pin root.
        /// </summary>
        private const float MarkerHeightY = 0.1916f;
        private const float MarkerScale = 0.005f;
        private Texture2D _customMapTexture;
        private bool _textureReplaced = false;
        /// <summary>
        /// Local sunflap coordinates of the map edges. Left X is greater than right X, so local X
        /// falls as world X rises.
        /// </summary>
        private const float LocalMapLeftX = 0.3969995f;
        private const float LocalMapRightX = 0.2540014f;
        private const float LocalMapTopZ = 1.0154990f;
        private const float LocalMapBottomZ = 0.9204959f;
        /// <summary>
        /// World X/Z bounds that are stretched over the local map rectangle. Positions outside them
        /// are clamped to the map edge.
        /// </summary>
        private const float WorldMinX = -1827.31f;
        private const float WorldMaxX = 2268.04f;
        private const float WorldMinZ = -1517.34f;
        private const float WorldMaxZ = 1786.16f;

        public override void OnInitializeMelon()
        {
            LoggerInstance.Msg("Immersive Taxi Map Init");
            _prefsCategory = MelonPreferences.CreateCategory("ImmersiveTaxiMap");
            _prefsCategory.SetFilePath("UserData/ImmersiveTaxiMap.cfg");
            // Defaults to false. Saving right away writes the entry to the cfg file even on a
            // first run.
            _cfgShowPlayerMarker = _prefsCategory.CreateEntry("ShowPlayerMarker", false, "Show Player Position");
            _prefsCategory.SaveToFile();
            LoadResources();
        }

        /// <summary>
        /// Does not clear _visor. Because _jobParent becomes null, OnUpdate still looks the sunflap
        /// up again. Clearing the pin references makes new pins be created under the new sunflap.
        /// </summary>
        private void ResetModState()
        {
            LoggerInstance.Msg("level_scene was changed");
            _targetTransform = null;
            _redDotMarker = null;
            _jobParent = null;
            _playerBlueMarker = null;
            _taxiWalkerFSM = null;
            _textureReplaced = false;
        }

        public override void OnUpdate()
        {
            // Compared every frame against the cached index. Any change, including the first
            // frame, resets the cached scene state.
            int currentLevel = Application.loadedLevel;
            if (currentLevel != _lastLevelIndex)
            {
                _lastLevelIndex = currentLevel;
                ResetModState();
            }

            // Until the job root exists, the rest of the frame is skipped. A missing sunflap
            // leaves _visor null, so the lookup repeats on each frame.
            if (_jobParent == null || _visor == null)
            {
                _jobParent = GameObject.Find("JOBS/TAXIJOB");
                if (_jobParent == null) return;
                _visor = GameObject.Find("JOBS/TAXIJOB/MACHTWAGEN/LOD/SunflapLeft/Pivot/sunflap");
            }

            // Runs once per level. If the PNG failed to load, _customMapTexture stays null and the
            // map is never touched.
            if (!_textureReplaced && _customMapTexture != null)
            {
                ApplyCustomMap();
            }

            // _targetTransform is refreshed only every three seconds, but its position is read
            // every frame, so a moving target is followed smoothly.
            if (_targetTransform != null)
            {
                UpdateMarkerPosition(_targetTransform.position);
            }
            else if (_redDotMarker != null && _redDotMarker.activeSelf)
            {
                _redDotMarker.SetActive(false);
            }

            // When the option is off, or the player is away from the sunflap, the blue pin is only
            // hidden, not destroyed.
            if (_cfgShowPlayerMarker.Value)
            {
                GameObject playerObj = GameObject.Find("PLAYER");
                if (playerObj != null && _visor != null)
                {
                    // Получаем вектор направления от пежо к игроку.
                    // Затем с помощью специальной функции .sqrMagnitude (квадрат дистанции) получаем число дистанции до игрока.
                    float sqrDistToVisor = (playerObj.transform.position - _visor.transform.position).sqrMagnitude;
                    // Squared distance is compared with 9, which means within 3 units of the
                    // sunflap, without taking a square root.
                    if (sqrDistToVisor < 9f) 
                    {
                        UpdatePlayerMarkerPosition(playerObj.transform.position);
                    }
                    else if (_playerBlueMarker != null && _playerBlueMarker.activeSelf)
                    {
                        _playerBlueMarker.SetActive(false); 
                    }
                }
            }
            else if (_playerBlueMarker != null && _playerBlueMarker.activeSelf)
            {
                _playerBlueMarker.SetActive(false); 
            }

            // Schedules the next scan 3 seconds ahead. With Time.time = 10.2 the next scan runs on
            // the first frame at or after 13.2.
            if (Time.time >= _nextScanTime)
            {
                _nextScanTime = Time.time + 3.0f;
                FindDestination();
            }
        }

        /// <summary>
        /// If the sunflap or its renderer is missing, the flag stays false and the swap is tried
        /// again next frame.
        /// </summary>
        private void ApplyCustomMap()
        {
            if (_visor == null) return;

            Renderer visorRenderer = _visor.GetComponent<Renderer>();
            if (visorRenderer == null) return;
            
            // The array is edited and then assigned back, so the renderer uses the changed
            // textures.
            Material[] materials = visorRenderer.materials;

            for (int i = 0; i < materials.Length; i++)
            {
                Texture tex = materials[i].mainTexture;
                string texName = (tex != null) ? tex.name.ToLower() : "null";

                // Matches any main texture whose lowercased name contains "map". A null texture
                // becomes "null", which never matches.
                if (texName.Contains("map")) 
                {
                    LoggerInstance.Msg($"change texture on index [{i}] (found {texName})");
                    materials[i].mainTexture = _customMapTexture;
                }
            }
            visorRenderer.materials = materials;
            // Set even when no material matched, so a sunflap without a map texture is not scanned
            // again this level.
            _textureReplaced = true;
        }

        private void LoadResources()
        {
            try
            {
                // Resolves to GameRoot/Mods/immersivetaximap/map.png. A missing file only logs a
                // warning, and any read or decode exception is logged instead of thrown.
                string mapPath = Path.Combine(Path.Combine(Path.Combine(MelonEnvironment.GameRootDirectory, "Mods"), "immersivetaximap"), "map.png");

                if (File.Exists(mapPath))
                {
                    byte[] fileData = File.ReadAllBytes(mapPath);
                    // The 2x2 size is only a placeholder. LoadImage resizes the texture to the
                    // PNG's real dimensions.
                    _customMapTexture = new Texture2D(2, 2);
                    _customMapTexture.LoadImage(fileData);
                    
                    _customMapTexture.filterMode = FilterMode.Bilinear;
                    _customMapTexture.wrapMode = TextureWrapMode.Clamp;
                    LoggerInstance.Msg("map.png loaded to memory.");
                }
                else
                {
                    LoggerInstance.Warning($"file map not found: {mapPath}");
                }
            }
            catch (System.Exception e)
            {
                LoggerInstance.Error($"error load resources: {e.Message}");
            }
        }

        // СОЗДАНИЕ И ОТОБРАЖЕНИЕ МАРКЕРА
        private void UpdateMarkerPosition(Vector3 worldTarget)
        {
            // если пина на рабочей игровой сцене еще нет (значит, что маркер не рисовался), то используем функцию создания 3d модели пина
            if (_redDotMarker == null) 
            {
                // Returns null while the sunflap is not found. The method then exits and tries
                // creating the pin again next frame.
                _redDotMarker = CreatePinModel("immersivemappin", new Color(0.8f, 0.1f, 0.1f)); // красная модель маркера-пина
                if (_redDotMarker == null) return;
            }

            // если пин есть на сцене, но активность 3д модели в иерархии отключена
            if (!_redDotMarker.activeSelf) _redDotMarker.SetActive(true);

            // The position is rewritten every frame, even when the target has not moved.
            SetMarkerLocalPos(_redDotMarker, worldTarget);
        }

        private void UpdatePlayerMarkerPosition(Vector3 worldPos)
        {
            // то же самое что и выше, но с другим именем и цветом пина.
            if (_playerBlueMarker == null) 
            {
                _playerBlueMarker = CreatePinModel("playermappin", new Color(0.1f, 0.1f, 0.8f)); 
                if (_playerBlueMarker == null) return;
            }

            if (!_playerBlueMarker.activeSelf) _playerBlueMarker.SetActive(true);

            SetMarkerLocalPos(_playerBlueMarker, worldPos);
        }

        // КОНВЕРТАЦИЯ КООРДИНАТ МИРА В ЛОКАЛЬНЫЕ КООРДИНАТЫ 3D МОДЕЛИ КАРТЫ
        private void SetMarkerLocalPos(GameObject marker, Vector3 worldPos)
        {
            // InverseLerp gives the fraction along each world axis, and Clamp01 keeps off-map
            // targets on the map border. With world x = 220.365 (the midpoint), pctX = 0.5.
            float pctX = Mathf.Clamp01(Mathf.InverseLerp(WorldMinX, WorldMaxX, worldPos.x));// получаем относительное положение точки между минимумом и максимумом координат мира по каждой оси
            float pctZ = Mathf.Clamp01(Mathf.InverseLerp(WorldMinZ, WorldMaxZ, worldPos.z));

            // With pctX = 0.5, localX = (0.3969995 + 0.2540014) / 2 ≈ 0.3255. With pctZ = 0,
            // localZ = LocalMapBottomZ = 0.9204959.
            float localX = Mathf.Lerp(LocalMapLeftX, LocalMapRightX, pctX);// получаем значения локальных координат пина
            float localZ = Mathf.Lerp(LocalMapBottomZ, LocalMapTopZ, pctZ);

            marker.transform.localPosition = new Vector3(localX, MarkerHeightY, localZ);
        }

        // СОЗДАНИЕ 3D МОДЕЛИ ПИНА
        private GameObject CreatePinModel(string name, Color mainColor)
        {
            if (_visor == null) return null;

            // The pin is parented to the sunflap with worldPositionStays false, so the local
            // rotation, scale and later localPosition are all in sunflap space.
            GameObject pin = new GameObject(name);
            pin.transform.SetParent(_visor.transform, false);
            pin.transform.localEulerAngles = new Vector3(90f, 0f, 0f);
            // The parts below use unit-scale offsets along local Z. The root scale of 0.005
            // shrinks the whole pin to fit on the map.
            pin.transform.localScale = new Vector3(MarkerScale, MarkerScale, MarkerScale);

            Material colorMat = new Material(Shader.Find("Legacy Shaders/Diffuse")) { color = mainColor };
            Material chromeMat = new Material(Shader.Find("Legacy Shaders/Specular")) { color = new Color(0.8f, 0.8f, 0.8f) };

            // Builds four cubes stacked along local Z: a thin chrome stem at 0.3, then a flat disc
            // at 0.6, a block at 0.9 and a flat disc at 1.2, all in the pin color.
            CreatePinPart(pin, chromeMat, new Vector3(0f, 0f, 0.3f), new Vector3(0.1f, 0.3f, 0.1f));
            CreatePinPart(pin, colorMat, new Vector3(0f, 0f, 0.6f), new Vector3(0.6f, 0.05f, 0.6f));
            CreatePinPart(pin, colorMat, new Vector3(0f, 0f, 0.9f), new Vector3(0.4f, 0.3f, 0.4f));
            CreatePinPart(pin, colorMat, new Vector3(0f, 0f, 1.2f), new Vector3(0.6f, 0.05f, 0.6f));

            LoggerInstance.Msg($"3d pin '{name}' created");
            return pin;
        }

        private void CreatePinPart(GameObject parent, Material mat, Vector3 pos, Vector3 scale)
        {
            GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The collider is removed so the decorative cubes take no part in physics.
            Object.Destroy(part.GetComponent<Collider>()); 
            part.transform.SetParent(parent.transform, false);
            part.GetComponent<Renderer>().material = mat;
            part.transform.localEulerAngles = new Vector3(90f, 0f, 0f);
            part.transform.localPosition = pos;
            part.transform.localScale = scale;
        }

        /// <summary>
        /// Does nothing once the FSM is cached. Otherwise it searches every PlayMakerFSM under
        /// _jobParent, inactive ones included, and keeps the first one on an object named
        /// "TaxiWalker" whose FSM name is "Logic". The caller makes sure _jobParent is not null.
        /// </summary>
        private void TaxiWalkerInit()
        {
            // если скрипт TaxiWalker уже найден, выходим
            if (_taxiWalkerFSM != null) return; 

            // массив со всеми скриптами в папке _jobParent
            PlayMakerFSM[] fsms = _jobParent.GetComponentsInChildren<PlayMakerFSM>(true);
            // здесь мы начинаем перебирать массив, чтобы найти объект
            foreach (PlayMakerFSM fsm in fsms)
            {
                // если объект TaxiWalker со скриптом Logic найден, то сохраняем ссылку на него
                if (fsm.gameObject.name == "TaxiWalker" && fsm.FsmName == "Logic")
                {
                    _taxiWalkerFSM = fsm;
                    break;
                }
            }
        }

        // ПОИСК ТЕКУЩЕЙ ЦЕЛИ
        private void FindDestination()
        {
            // если нет папки с тачкой (TaxiJob) - выходим
            if (_jobParent == null) return;

            // The search runs on every scan until it finds the FSM. While none is found, the red
            // pin stays hidden.
            TaxiWalkerInit();

            // Если скрипт отсутствует - выходим
            if (_taxiWalkerFSM == null)
            {
                _targetTransform = null;
                return;
            }

            string activeState = _taxiWalkerFSM.ActiveStateName; // свойство у скрипта TaxiWalker, в котором хранится имя текущего работающего Стейта Плеймейкера.
            string targetVariableName = "";

            // если название стейта совпадает с одним из нужных строк под условием, то... 
            bool isPickupStage = activeState.Contains("Distance") || activeState.Contains("Towards") || activeState.Contains("door") || activeState == "State 2";
            bool isDropoffStage = activeState == "State 3" || activeState == "State 6" || activeState == "State 7" || activeState == "State 9" || activeState.Contains("mass") || activeState.Contains("Pay") || activeState.Contains("money");

            // The pickup test is checked first, so a state name that matches both lists is treated
            // as pickup.
            if (isPickupStage)
            {
                targetVariableName = "PickupPoint";
            }
            else if (isDropoffStage)
            {
                targetVariableName = "DropOffPoint";
            }
            else
            {
                _targetTransform = null;
                return;
            }

            // Извлекаем и читаем данные по переменным из Плеймейкера - объект, куда таксист должен подъехать, или получить награду
            FsmGameObject fsmVar = _taxiWalkerFSM.FsmVariables.GetFsmGameObject(targetVariableName);
            
            // если объект в данном стейте найден, то...
            if (fsmVar != null && fsmVar.Value != null)
            {
                // если текущий объект в скрипте XXXPoint не равен цели, то логируем новую цель
                if (_targetTransform != fsmVar.Value.transform) LoggerInstance.Msg($"new target [{targetVariableName}]: {fsmVar.Value.name}");

                // The stored transform is also used by OnUpdate every frame until the next scan
                // replaces it or sets it to null.
                _targetTransform = fsmVar.Value.transform;
            }
            // иначе - ничего не отображаем.
            else
            {
                _targetTransform = null;
            }
        }
    }
}
