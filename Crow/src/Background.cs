/*
 * Scene component for a battle map. It maps positions inside the authored bound rectangle to
 * sprite sorting depths and spawn points, runs a timed screen dim, plays boss and defense-map
 * intros, and keeps weather overlays in step with the remote map weather. Start computes the depth
 * scale, creates the outside-bound dimmer, applies the weather and subscribes to
 * MapWeatherConfig.Changed; each later change reruns ApplyRemoteWeather and then SyncWeather, in
 * that order. ApplyRemoteWeather only edits the rain and snow settings objects, and SyncWeather
 * then creates, updates or removes overlay objects to match them. On defense maps the defense
 * object also redirects spawn positions and blocks movement.
 */
using System.Collections;
using DG.Tweening;
using Spine.Unity;
using UnityEngine;

public class Background : MonoBehaviour
{
    [SerializeField] private int depthMin = 1;
    [SerializeField] private int depthMax = 1000;
    public SpriteRenderer camBound;
    public Rect bound;
    private float depthRate = 0f;

    public Transform playerStartPosition;
    public Transform playerTargetPosition;

    [SerializeField] private SpriteRenderer fade;
    private float fadeDuration = 0.25f;
    [SerializeField] private float fadeAlpha = 0.55f;
    private Tweener fadeTweener;
    private readonly RainOverlay.Settings authoredRain = new RainOverlay.Settings();
    private readonly SnowOverlay.Settings authoredSnow = new SnowOverlay.Settings();
    private bool authoredWeatherCaptured;
    private string mapKey;

    /// <summary>
    /// Fades the dim sprite up, holds, then fades it back to zero so the whole effect spans
    /// duration. For duration 1 and the 0.25 s fade, it rises for 0.25 s, waits 0.5 s and falls for
    /// 0.25 s. It does nothing unless the scene manager is idle.
    /// </summary>
    public void Fadeout(float duration)
    {
        if(Singleton<CustomSceneManager>.Instance.state != CustomSceneManager.State.None)
            return;

        if (fade == null)
        {
            return;
        }

        KillTweener();
        fadeTweener = fade.DOFade(fadeAlpha, fadeDuration).OnComplete(() =>
        {
            // The callback can run after the object or the battle is torn down, so the fade-out is
            // only queued while all three checks still hold.
            if (gameObject != null && fade != null && BattleManager.HasInstance)
            {
                fadeTweener = fade.DOFade(0f, fadeDuration).SetDelay(duration - fadeDuration * 2).OnComplete(() =>
                {
                    fadeTweener = null;
                });
            }
        });
    }

    public void KillTweener()
    {
        // Stops whichever stage of the fade is running; the dim sprite keeps its current alpha.
        if(fadeTweener == null) return;
        fadeTweener.Kill();
    }

    // Outside-bound shade sprite.
    [SerializeField] private bool dimOutsideBound = true;
    [SerializeField] [Range(0f, 1f)] private float outsideDimAlpha = 0.45f;
    [SerializeField] private float outsideDimFeather = 2f;
    [SerializeField] [Range(0f, 1f)] private float outsideDimWallFade = 0.9f;
    [SerializeField] private Shader boundDimShader;

    // Weather (presentation only). The Inspector settings are captured once as
    // the authored baseline; the remote map weather scales a copy of them.
    [SerializeField] private RainOverlay.Settings rain = new RainOverlay.Settings();
    [SerializeField] private Shader rainShader;
    [SerializeField] private Shader rainSplashShader;
    private RainOverlay rainOverlay;
    private RainSplash rainSplash;
    [SerializeField] private SnowOverlay.Settings snow = new SnowOverlay.Settings();
    [SerializeField] private Shader snowShader;
    private SnowOverlay snowOverlay;
    [SerializeField] private Shader snowGroundShader;
    private SnowGround snowGround;

    void ApplyRemoteWeather()
    {
        // The Inspector values are copied once as the baseline, and the map key is derived from
        // the object name. Later calls scale from that copy, so repeated weather changes never
        // compound.
        if (!authoredWeatherCaptured)
        {
            authoredWeatherCaptured = true;
            MapWeatherConfig.CopyRain(authoredRain, rain);
            MapWeatherConfig.CopySnow(authoredSnow, snow);
            mapKey = MapWeatherConfig.MapKeyFromObjectName(gameObject.name);
        }

        MapWeatherSetting weather = MapWeatherConfig.Get(mapKey);
        // Rain is scaled every time, with Normal intensity when the map is not rainy. Snow is
        // restored from the baseline when not snowy.
        MapWeatherConfig.ScaleRain(rain, authoredRain,
            weather.Kind == MapWeather.Rain
                ? weather.Intensity : MapWeatherIntensity.Normal);
        if (weather.Kind == MapWeather.Snow)
            MapWeatherConfig.ScaleSnow(snow, authoredSnow, weather.Intensity);
        else
            MapWeatherConfig.CopySnow(snow, authoredSnow);

        // The weather kind alone decides which effect is on, and for the three listed kinds at
        // most one effect is enabled. Any other kind leaves the enabled flags as the steps above
        // set them.
        switch (weather.Kind)
        {
            case MapWeather.None:
                rain.enabled = false;
                snow.enabled = false;
                break;
            case MapWeather.Rain:
                rain.enabled = true;
                snow.enabled = false;
                break;
            case MapWeather.Snow:
                rain.enabled = false;
                snow.enabled = true;
                break;
        }
    }

    void OnMapWeatherChanged()
    {
        // Unity's overloaded null check is true once this component is destroyed, so an event
        // raised after that does not touch removed overlays.
        if (this == null)
            return;
        ApplyRemoteWeather();
        SyncWeather();
    }

    void SyncWeather()
    {
        // Each effect follows the same three cases: when disabled, the object is destroyed and
        // forgotten; an existing object takes the new settings; a missing one is created.
        if (!rain.enabled)
        {
            if (rainOverlay != null)
                Destroy(rainOverlay.gameObject);
            rainOverlay = null;
        }
        else if (rainOverlay != null)
        {
            rainOverlay.Apply(rain);
        }
        else
        {
            // The overlay follows the battle camera when a battle exists and falls back to the
            // main camera otherwise.
            Camera battleCam = BattleManager.HasInstance
                ? BattleManager.Instance.GetMainCam() : Camera.main;
            rainOverlay = RainOverlay.Create(battleCam, rainShader, rain,
                gameObject.layer);
        }

        // Splashes need both rain and its splash option, so turning rain off also removes them.
        if (!rain.enabled || !rain.splash)
        {
            if (rainSplash != null)
                Destroy(rainSplash.gameObject);
            rainSplash = null;
        }
        else if (rainSplash != null)
        {
            rainSplash.Apply(rain);
        }
        else
        {
            rainSplash = RainSplash.Create(this, rainSplashShader, rain);
        }

        if (snow.enabled && snow.accumulate)
        {
            if (snowGround != null)
                snowGround.Apply(snow);
            else
                snowGround = SnowGround.Create(this, snowGroundShader, snow);
        }
        else if (snowGround != null)
        {
            // Ground snow is melted rather than destroyed, and the reference is kept, so a later
            // snowy change calls Apply on the same object.
            snowGround.Melt();
        }

        if (!snow.enabled)
        {
            if (snowOverlay != null)
                Destroy(snowOverlay.gameObject);
            snowOverlay = null;
            return;
        }

        if (snowOverlay != null)
        {
            snowOverlay.Apply(snow);
            return;
        }

        Camera cam = BattleManager.HasInstance
            ? BattleManager.Instance.GetMainCam() : Camera.main;
        snowOverlay = SnowOverlay.Create(cam, snowShader, snow, gameObject.layer);
    }

    void OnDestroy()
    {
        MapWeatherConfig.Changed -= OnMapWeatherChanged;
        if (rainOverlay != null)
            Destroy(rainOverlay.gameObject);
        if (snowOverlay != null)
            Destroy(snowOverlay.gameObject);
    }

    private void Start()
    {
        // depthMax and depthMin must differ. With a bound.height of 10 and the default depths,
        // each depth step covers 10 / 999 world units.
        depthRate = bound.height / (depthMax - depthMin);
        if (dimOutsideBound)
            BoundDimmer.Create(this, boundDimShader, outsideDimAlpha,
                outsideDimFeather, outsideDimWallFade);
        ApplyRemoteWeather();
        SyncWeather();
        // Removing before adding keeps the static event from holding this handler twice.
        MapWeatherConfig.Changed -= OnMapWeatherChanged;
        MapWeatherConfig.Changed += OnMapWeatherChanged;
        if(defenseObj != null)
            defenseObj.GetHp().Set(1f);
    }

    public int GetDepth(float yPosition)
    {
        // Lower positions sort deeper because the ceiling of the scaled offset is subtracted. At
        // bound.y the result is depthMin + depthMax (1001 with the defaults), and at the top edge
        // it is depthMin + 1 (2).
        return depthMin + depthMax - Mathf.CeilToInt((yPosition - bound.y) / depthRate);
    }

    public int GetDepth(Vector3 position)
    {
        return GetDepth(BattlePlane.GetDepthPosition(position));
    }

    public void SetBossData(Chart.EnemyData enemyData)
    {
        boss.SetData(enemyData, null);
    }

    [SerializeField] private CharacterEnemy boss;
    [SerializeField] private Vector2 bossStartPos;
    [SerializeField] private Vector2 bossTargetPos;
    [System.Serializable] class SpineAniData { public string key; public bool loop; public float delay; }
    [SerializeField] private SpineAniData[] bossAniDatas;
    private const float dataWidth = 30f;
    private const float dataHeight = 13f;
    public void StartIntro()
    {
        // The first clip plays once, and the rest queue after it with their own loop flag and
        // delay. The battle starts 2 s later regardless of clip length, and with no boss or no
        // clips the battle is not started here.
        if(boss != null && bossAniDatas.Length > 0)
        {
            boss.SetAnimation(bossAniDatas[0].key, false);
            for(int i = 1; i < bossAniDatas.Length; i++)
            {
                boss.AddAnimation(bossAniDatas[i].key, bossAniDatas[i].loop, bossAniDatas[i].delay);
            }
            StartCoroutine(DelayStart(2f));
        }

    }

    private IEnumerator DelayStart(float delay)
    {
        yield return Yielders.Get(delay);
        BattleManager.Instance.StartBattle();
    }

    public CharacterEnemy GetBossCharacter()
    {
        return boss;
    }

    #region defense map support
    [SerializeField] private Rect defenseSpawnRect;
    [SerializeField] private Character defenseObj;
    [SerializeField] private Transform defenseStartCam;
    [SerializeField] private Transform defenseTargetCam;
    [SerializeField] private float defenseIntroDuration;
    [SerializeField] private float defenseIntroDelay;
    [SerializeField] private SkeletonAnimation defenseSkeleton;

    public Vector3 GetPosition(float x, float y)
    {
        // x and y are data units on a 30 by 13 grid mapped onto a rectangle, so x 15, y 6.5 gives
        // the rectangle's centre. Defense maps use the spawn rectangle; other maps use the bound.
        float xRate = x / dataWidth;
        float yRate = y / dataHeight;

        if(defenseObj != null)
            return BattlePlane.ToWorldPosition(
                new Vector2(defenseSpawnRect.x + defenseSpawnRect.width * xRate,
                            defenseSpawnRect.y + defenseSpawnRect.height * yRate),
                0f);

        return BattlePlane.ToWorldPosition(
            new Vector2(bound.x + bound.width * xRate,
                        bound.y + bound.height * yRate),
            0f);
    }

    public Character GetDefenseObj()
    {
        return defenseObj;
    }

    [SerializeField] private Vector2 defenseBlockRadius = new Vector2(1.5f, 0.8f);

    // Keeps a move from ending inside the defense object's ellipse by pulling
    // the end point back to the ellipse edge.
    public Vector2 ConstrainObstacleMove(Vector2 from, Vector2 delta)
    {
        if(defenseObj == null || !defenseObj.gameObject.activeInHierarchy)
            return delta;

        // A zero or negative radius turns blocking off.
        if(defenseBlockRadius.x <= 0f || defenseBlockRadius.y <= 0f)
            return delta;

        Vector2 center = BattlePlane.ToPlane(defenseObj.transform.position);
        Vector2 startLocal = Vector2.Scale(
            from - center,
            new Vector2(1f / defenseBlockRadius.x, 1f / defenseBlockRadius.y));
        // Scaling by the inverse radii turns the ellipse into a unit circle, so a squared length
        // under 1 means inside. A move that starts inside is left alone, so a unit already
        // overlapping can move out.
        if(startLocal.sqrMagnitude < 1f)
            return delta;

        Vector2 endLocal = Vector2.Scale(
            (from + delta) - center,
            new Vector2(1f / defenseBlockRadius.x, 1f / defenseBlockRadius.y));
        if(endLocal.sqrMagnitude >= 1f)
            return delta;

        // The end point is projected radially from the centre onto the edge, not along the move
        // path. With radii (1.5, 0.8), centre (0, 0), from (3, 0) and delta (-2.5, 0), endLocal is
        // (0.33, 0), the edge point is (1.5, 0) and the returned delta is (-1.5, 0).
        Vector2 clampedEnd = center + Vector2.Scale(
            endLocal.normalized,
            defenseBlockRadius);
        return clampedEnd - from;
    }

    public IEnumerator DefenseIntro()
    {
        // The skeleton animation is set before the camera checks, so it plays even when the camera
        // move is skipped.
        if(defenseSkeleton != null)
            defenseSkeleton.AnimationState.SetAnimation(0, "start", true);

        Camera mainCam = BattleManager.Instance.GetMainCam();
        if(mainCam == null || defenseStartCam == null || defenseTargetCam == null)
            yield break;

        Vector3 startPosition = defenseStartCam.position;
        Vector3 targetPosition = defenseTargetCam.position;
        mainCam.transform.position = startPosition;

        yield return Yielders.Get(defenseIntroDelay);

        float elapsed = 0f;
        // With a zero duration the loop never runs and the camera stays at the start position.
        // Otherwise the camera ends exactly on the target, because Vector3.Lerp clamps t to 1 once
        // elapsed passes the duration.
        while(mainCam != null && elapsed < defenseIntroDuration)
        {
            elapsed += Time.deltaTime;
            mainCam.transform.position = Vector3.Lerp(startPosition, targetPosition, elapsed / defenseIntroDuration);
            yield return Yielders.EndOfFrame;
        }
    }
    #endregion
}
