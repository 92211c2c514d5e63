/*
 * Runs a decorative UI background of falling asteroid images, created as children of this object.
 * Start reads the canvas size once and seeds up to four asteroids part-way through their lives.
 * Update adds one more whenever the spawn timer passes spawnInterval while fewer than maxAsteroids
 * are active, then advances every asteroid. Position, scale and alpha are all derived from each
 * asteroid's elapsed life and its normalized life t, so they stay in step, and the asteroid is
 * destroyed once t reaches 1. The _active list is the one record of live asteroids, shared by
 * spawning, updating and OnDestroy.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// Spawns asteroid sprites that drift downward (like coming from space), rotate slowly,
/// and fade in/out. Asteroids appear above the top edge, drift down off the bottom edge,
/// and get destroyed. Each one lives for its traveltime at its own speed — spread evenly
/// so multiple are always on screen at different points.
public class AsteroidSpawner : MonoBehaviour
{
    // ── Assets ─────────────────────────────────────────────────────────────
    [Header("Sprites — add all your asteroid variants here")]
    public Sprite[] asteroidSprites;

    // ── Spawn ──────────────────────────────────────────────────────────────
    [Header("Spawn")]
    public int   maxAsteroids   = 12;
    /// <summary>
    /// The interval is fixed, and the timer resets only when a spawn actually happens.
    /// </summary>
    public float spawnInterval  = 1.4f;   // base time between spawns (± jitter)

    // ── Scale ──────────────────────────────────────────────────────────────
    [Header("Scale — small when born, large when offscreen bottom")]
    public float startScale = 0.08f;      // scale when spawned above screen
    /// <summary>
    /// Applied as localScale, so the final drawn size is baseSize * endScale. The spawn height and
    /// the travel distance both include this, so an asteroid starts and ends fully off-screen.
    /// </summary>
    public float endScale   = 0.55f;      // scale when leaving the bottom

    // ── Speed ──────────────────────────────────────────────────────────────
    [Header("Speed")]
    public float minSpeed = 60f;
    /// <summary>
    /// Pixels per second downward. Speed also sets how long an asteroid lives, since maxLife =
    /// travelDist / speed, so faster asteroids live shorter.
    /// </summary>
    public float maxSpeed = 160f;

    // ── Drift ──────────────────────────────────────────────────────────────
    [Header("Drift — horizontal wander")]
    public float minDriftX = -40f;
    /// <summary>
    /// Horizontal pixels per second, applied for the whole life, so an asteroid can end up past the
    /// side edges.
    /// </summary>
    public float maxDriftX =  40f;

    // ── Rotation ───────────────────────────────────────────────────────────
    [Header("Rotation")]
    public float minSpin = -25f;
    /// <summary>
    /// Degrees per second around Z, applied incrementally each frame.
    /// </summary>
    public float maxSpin =  25f;

    // ── Alpha ──────────────────────────────────────────────────────────────
    [Header("Alpha — fades in and out")]
    public float fadeInFrac  = 0.08f;
    /// <summary>
    /// Both are fractions of normalized life t. Alpha ramps 0→1 over the first fadeInFrac and 1→0
    /// over the last fadeOutFrac, then is multiplied by maxAlpha.
    /// </summary>
    public float fadeOutFrac = 0.15f;
    public float maxAlpha    = 0.85f;

    // ── Size ───────────────────────────────────────────────────────────────
    [Header("Size — base display size in pixels")]
    public float minSize = 60f;
    /// <summary>
    /// Side length of the square sizeDelta, before localScale is applied.
    /// </summary>
    public float maxSize = 140f;

    // ── References ─────────────────────────────────────────────────────────
    [Header("References")]
    public RectTransform canvasRect;

    /// <summary>
    /// Per-asteroid state. The position is recomputed every frame from startPos plus velocity times
    /// life rather than accumulated, so it picks up no per-frame drift.
    /// </summary>
    private class Asteroid
    {
        public RectTransform rt;
        public Image         img;
        public float         speed;
        public float         driftX;
        public float         spin;
        public float         life;
        public float         maxLife;
        public float         baseSize;
        public Vector2       startPos;
        public float         travelDist;
    }

    private readonly List<Asteroid> _active      = new List<Asteroid>();
    private float                   _spawnTimer;
    private float                   _halfW;
    /// <summary>
    /// Read once in Start, so later canvas resizes don't change the spawn or travel bounds.
    /// </summary>
    private float                   _halfH;

    void Start()
    {
        // If no canvasRect is assigned, a Canvas must exist among the parents, or the lookup
        // fails.
        if (canvasRect == null)
            canvasRect = GetComponentInParent<Canvas>().GetComponent<RectTransform>();

        _halfW = canvasRect.rect.width  * 0.5f;
        _halfH = canvasRect.rect.height * 0.5f;

        // Seed a few asteroids so the screen isn't empty at start
        for (int i = 0; i < Mathf.Min(4, maxAsteroids); i++)
            SpawnAsteroid(randomizeLife: true);
    }

    void Update()
    {
        // Unscaled time keeps asteroids moving and spawning while Time.timeScale is zero.
        float dt = Time.unscaledDeltaTime;
        _spawnTimer += dt;

        // At the cap the timer keeps growing, so a new asteroid spawns on the first frame a slot
        // frees up.
        if (_spawnTimer >= spawnInterval && _active.Count < maxAsteroids)
        {
            _spawnTimer = 0f;
            SpawnAsteroid(randomizeLife: false);
        }

        // Iterating backwards lets RemoveAt drop entries without skipping the next one.
        for (int i = _active.Count - 1; i >= 0; i--)
        {
            Asteroid a = _active[i];

            // Unity objects destroyed elsewhere compare equal to null; such entries are just
            // removed from the list.
            if (a.rt == null)
            {
                _active.RemoveAt(i);
                continue;
            }

            a.life += dt;
            float t = Mathf.Clamp01(a.life / a.maxLife);

            if (t >= 1f)
            {
                Destroy(a.rt.gameObject);
                _active.RemoveAt(i);
                continue;
            }

            // Drift straight down with constant speed
            Vector2 pos = a.startPos;
            // Example with spawnY 587.5, travelDist 1175 and speed 100: at life 11.75 s, y = 587.5
            // - 1175 = -587.5 and t reaches 1.
            pos.y -= a.speed * a.life;
            pos.x += a.driftX * a.life;
            a.rt.anchoredPosition = pos;

            // Scale from small to large
            float scale = Mathf.Lerp(startScale, endScale, t);
            a.rt.localScale = Vector3.one * scale;

            // Rotate
            a.rt.Rotate(0f, 0f, a.spin * dt);

            // Fade in / hold / fade out
            float alpha;
            // Example with fadeOutFrac 0.15 and maxAlpha 0.85: at t = 0.925, InverseLerp(1, 0.85,
            // 0.925) = 0.5, which gives a final alpha of 0.425.
            if (t < fadeInFrac)
                alpha = Mathf.InverseLerp(0f, fadeInFrac, t);
            else if (t > 1f - fadeOutFrac)
                alpha = Mathf.InverseLerp(1f, 1f - fadeOutFrac, t);
            else
                alpha = 1f;

            Color c = a.img.color;
            c.a = alpha * maxAlpha;
            a.img.color = c;
        }
    }

    /// <summary>
    /// Returns without spawning when no sprites are assigned, so Start and Update then produce
    /// nothing.
    /// </summary>
    void SpawnAsteroid(bool randomizeLife)
    {
        if (asteroidSprites == null || asteroidSprites.Length == 0) return;

        GameObject go = new GameObject("Asteroid");
        go.transform.SetParent(transform, false);

        Image img = go.AddComponent<Image>();
        // Keeps asteroids from intercepting pointer events meant for UI underneath.
        img.raycastTarget = false;
        img.sprite        = asteroidSprites[Random.Range(0, asteroidSprites.Length)];
        img.preserveAspect = true;
        // The native size is replaced on the next sizeDelta assignment by the random square
        // baseSize. preserveAspect fits the sprite inside that square.
        img.SetNativeSize();

        RectTransform rt = go.GetComponent<RectTransform>();
        float baseSize = Random.Range(minSize, maxSize);
        rt.sizeDelta = Vector2.one * baseSize;

        // Spawns within 90% of the half-width; drift can still carry it sideways.
        float spawnX  = Random.Range(-_halfW * 0.9f, _halfW * 0.9f);
        // Example: a 1080-high canvas, baseSize 100 and endScale 0.55 give 540 + 27.5 + 20 =
        // 587.5.
        float spawnY  = _halfH + baseSize * endScale * 0.5f + 20f;
        rt.anchoredPosition = new Vector2(spawnX, spawnY);

        float speed    = Random.Range(minSpeed, maxSpeed);
        // Mirrors the spawn offset below the bottom edge. With the same numbers this is 1080 + 55
        // + 40 = 1175, and speed 100 gives maxLife 11.75 s.
        float travelDist = _halfH * 2f + baseSize * endScale + 40f;
        float maxLife  = travelDist / speed;

        var asteroid = new Asteroid
        {
            rt      = rt,
            img     = img,
            speed   = speed,
            driftX  = Random.Range(minDriftX, maxDriftX),
            spin    = Random.Range(minSpin,    maxSpin),
            life    = 0f,
            maxLife = maxLife,
            baseSize  = baseSize,
            startPos  = new Vector2(spawnX, spawnY),
            travelDist = travelDist,
        };

        if (randomizeLife)
        {
            // Capped at 70% of life, so seeded asteroids appear mid-flight and not right before
            // vanishing.
            asteroid.life = Random.Range(0f, maxLife * 0.7f);
            float t0 = Mathf.Clamp01(asteroid.life / maxLife);
            Vector2 pos0 = asteroid.startPos;
            pos0.y -= asteroid.speed * asteroid.life;
            pos0.x += asteroid.driftX * asteroid.life;
            rt.anchoredPosition = pos0;
            rt.localScale = Vector3.one * Mathf.Lerp(startScale, endScale, t0);
        }

        rt.localScale = Vector3.one * startScale;
        _active.Add(asteroid);
    }

    /// <summary>
    /// Destroys every asteroid still tracked when the spawner goes away.
    /// </summary>
    void OnDestroy()
    {
        foreach (Asteroid a in _active)
            if (a.rt != null) Destroy(a.rt.gameObject);
        _active.Clear();
    }
}
