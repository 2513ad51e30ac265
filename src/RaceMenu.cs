/*
 * Runs a full-screen race picker drawn with immediate-mode GUI. Update decides each frame whether
 * the screen is open: it watches the menu key, a delayed prompt for a new character without a
 * race, and whether a local player exists, and it keeps a pointer-catching Canvas on while the
 * screen is up. OnGUI then draws either the grid of race cards or one race's detail page, laid out
 * on a 1920x1080 virtual canvas that a GUI matrix scales to the window. The open flag, the mode,
 * the return mode and the chosen race are static and shared by every instance and by both the
 * creator and in-world paths, while styles and the prompt timer are per instance. Choose applies a
 * pick differently for creator, respec and world modes.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace OriginalRaces
{
  // The race screen. Race cards four to a row, a detail page per race with its look and
  // full text, and a prompt on a new character. It fills the screen at a fixed virtual size, and it
  // has its own blocker because the game reads the keyboard behind any GUI at all.
  internal class RaceMenu
  {
    /// <summary>
    /// Set by OpenCreator, OpenRespec, the menu key, the new-character prompt and the creator
    /// button; cleared by the close buttons, by a successful pick, and by Update when the current
    /// mode no longer fits whether a local player exists.
    /// </summary>
    internal static bool Open;
    internal static RaceDef CreatorChoice;   // chosen before the character is created
    private static bool creatorActive;       // the character-creation screen only shows our button
                                             // while the new-character panel is up

    private enum Mode { Creator, World, Detail, Respec }
    /// <summary>
    /// Selects what OnGUI draws and which branch Choose takes. Detail is layered over another mode,
    /// which is kept in back.
    /// </summary>
    private static Mode mode;
    /// <summary>
    /// The mode that Detail returns to. The detail page also uses it to decide which player and
    /// which current race it reads, so a page opened from the creator reads the pending choice and
    /// not a stored race.
    /// </summary>
    private static Mode back = Mode.World;
    /// <summary>
    /// The race the detail page shows; when it is null, OnGUI falls back to the current race of the
    /// back mode.
    /// </summary>
    private static RaceDef detailRace;

    /// <summary>
    /// Clears any earlier pick so a new character starts with no race, and marks the creator as
    /// active so the top button can appear once the screen closes.
    /// </summary>
    internal static void OpenCreator()
    {
      CreatorChoice = null;
      mode = Mode.Creator;
      creatorActive = true;
      Open = true;
    }
    internal static void OpenRespec()
    {
      var p = Player.m_localPlayer;
      // Respec needs a local player who already has a race; otherwise the grid opens in world
      // mode, where choosing depends on the config.
      mode = p != null && Effects.GetRace(p) != null ? Mode.Respec : Mode.World;
      Open = true;
    }
    // Cancel on the character creation screen.
    internal static void CloseCreator()
    {
      // Closes only a screen that belongs to the creator, either the creator grid itself or a
      // detail page opened from it. The active flag is cleared in every case, so the top button
      // stops drawing.
      if (mode == Mode.Creator || (mode == Mode.Detail && back == Mode.Creator)) Open = false;
      creatorActive = false;
    }
    /// <summary>
    /// Callers pass the mode they are in, so Back and Close on the detail page return to the same
    /// grid, for example to the respec grid when the page was opened from it.
    /// </summary>
    private static void ShowDetail(RaceDef r, Mode from)
    {
      detailRace = r;
      back = from;
      mode = Mode.Detail;
    }

    internal void Update()
    {
      var p = Player.m_localPlayer;
      // Without a local player the prompt timer is reset, so the next character gets the full
      // delay.
      if (p == null) promptDelay = -1f;
      if (p != null)
      {
        if (mode == Mode.Creator || (mode == Mode.Detail && back == Mode.Creator))
        {
          // Creator screens are closed as soon as a player exists.
          if (Open) Open = false;          // the character is already in the world
        }
        // The toggle is ignored while the console or chat has focus, so typing the key there does
        // not open the screen. Opening shows your own race's page when you have one, and the world
        // grid when you do not.
        if (Plugin.MenuKey.Value.IsDown() && !Console.IsVisible() &&
            (Chat.instance == null || !Chat.instance.HasFocus()))
        {
          if (Open) Open = false;
          else { var c = Effects.GetRace(p); if (c != null) ShowDetail(c, Mode.World); else mode = Mode.World; Open = true; }
        }
        // Ask a new character that arrives without a race. Four
        // seconds is enough time to pick a look first.
        if (prompted != p && Effects.GetRace(p) == null && !p.InIntro() && !p.IsDead())
        {
          // A negative delay means the timer is not running. It starts at 4 and counts down by
          // frame time; any frame where the condition fails resets it through the else branch, so
          // the character must spend 4 unbroken seconds alive, out of the intro and without a
          // race. prompted then holds that Player, so the prompt fires only once for that player
          // object.
          if (promptDelay < 0f) promptDelay = 4f;
          promptDelay -= Time.deltaTime;
          if (promptDelay <= 0f) { prompted = p; promptDelay = -1f; mode = Mode.World; Open = true; }
        }
        else promptDelay = -1f;
      }
      else if (mode != Mode.Creator && !(mode == Mode.Detail && back == Mode.Creator))
      {
        // Without a player, world, respec and detail screens close, while the creator screens stay
        // up.
        if (Open) Open = false;
      }

      // The blocker is built on the first open and then kept; SetActive is called only when its
      // state differs from Open.
      if (Open && blocker == null) blocker = CreateBlocker();
      if (blocker != null && blocker.activeSelf != Open) blocker.SetActive(Open);
    }

    // An invisible Canvas over everything, before the shout and dialogue labels in the order. While
    // it is on, the game's keyboard gets nothing.
    private static GameObject blocker;
    /// <summary>
    /// A screen-space overlay Canvas with a sorting order of 30000 and a fully transparent,
    /// stretched Image that takes raycasts. DontDestroyOnLoad keeps the object across scene loads,
    /// so one blocker serves both the start screen and the world. It starts inactive and Update
    /// switches it on.
    /// </summary>
    private static GameObject CreateBlocker()
    {
      var go = new GameObject("RotR_RaceScreenBlocker");
      UnityEngine.Object.DontDestroyOnLoad(go);
      var canvas = go.AddComponent<Canvas>();
      canvas.renderMode = RenderMode.ScreenSpaceOverlay;
      canvas.sortingOrder = 30000;
      go.AddComponent<GraphicRaycaster>();
      var catcher = new GameObject("Catcher").AddComponent<Image>();
      catcher.transform.SetParent(go.transform, false);
      catcher.color = new Color(0f, 0f, 0f, 0f);
      catcher.raycastTarget = true;
      var rt = catcher.rectTransform;
      // Anchors from 0 to 1 with zero offsets stretch the catcher over the whole canvas.
      rt.anchorMin = Vector2.zero;
      rt.anchorMax = Vector2.one;
      rt.offsetMin = Vector2.zero;
      rt.offsetMax = Vector2.zero;
      go.SetActive(false);
      return go;
    }

    /// <summary>
    /// A one-pixel texture that GUI.DrawTexture stretches to any rect; GUI.color tints it, which is
    /// how the white tLine serves as every coloured border and bar. HideAndDontSave keeps it out of
    /// the hierarchy and out of scene unloads, and Apply uploads the pixel.
    /// </summary>
    private static Texture2D Solid(Color c)
    {
      var t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
      t.SetPixel(0, 0, c); t.Apply();
      return t;
    }

    /// <summary>
    /// Holds the new-character prompt countdown; -1 means not running.
    /// </summary>
    private float promptDelay = -1f;

    /// <summary>
    /// Every layout number drawn under the GUI matrix is in this 1920x1080 space.
    /// </summary>
    private const float W = 1920f, H = 1080f;
    private GUIStyle sTitle, sSub, sName, sRole, sShine, sTag, sBonus, sSmall, sPowerName, sPower, sButton, sButtonOff, sFoot;
    private GUIStyle sHeader, sBig, sLoreBig, sMore;
    private Texture2D tDim, tPanel, tPanelDark, tLine, tPortraitFrame;
    private Font font;
    private Player prompted;

    private void Styles()
    {
      // Styles are built once, with sTitle as the guard. Building needs GUI.skin, which is only
      // valid during OnGUI, so both drawing paths call this first.
      if (sTitle != null) return;
      // A small serif face, the same as the rest of the HUD, instead of Unity's flat default.
      font = Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault(f => f != null && f.name.StartsWith("AveriaSerifLibre-Bold"))
             ?? Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault(f => f != null && f.name.StartsWith("AveriaSerif"));
      // Each style copies the label skin, keeps rich text on so the <color>, <b> and <size> tags
      // in the strings render, and clips text that overflows its rect.
      GUIStyle S(int size, FontStyle fs, Color col, TextAnchor anchor, bool wrap)
      {
        var st = new GUIStyle(GUI.skin.label) { fontSize = size, fontStyle = fs, alignment = anchor, wordWrap = wrap, richText = true, clipping = TextClipping.Clip };
        if (font != null) st.font = font;
        st.normal.textColor = col; return st;
      }
      tDim = Solid(new Color(0.03f, 0.025f, 0.02f, 0.9f));
      tPanel = Solid(new Color(0.11f, 0.09f, 0.07f, 0.97f));
      tPanelDark = Solid(new Color(0.07f, 0.06f, 0.05f, 0.95f));
      tLine = Solid(Color.white);
      tPortraitFrame = Solid(new Color(0f, 0f, 0f, 0.6f));
      Color gold = new Color(0.95f, 0.82f, 0.55f);
      sTitle = S(46, FontStyle.Bold, gold, TextAnchor.MiddleCenter, true);
      sSub = S(20, FontStyle.Italic, new Color(0.8f, 0.75f, 0.65f), TextAnchor.MiddleCenter, true);
      sName = S(27, FontStyle.Bold, Color.white, TextAnchor.UpperLeft, false);
      sRole = S(17, FontStyle.Bold, new Color(1f, 0.95f, 0.85f), TextAnchor.UpperLeft, false);
      sShine = S(14, FontStyle.Italic, new Color(0.78f, 0.72f, 0.62f), TextAnchor.UpperLeft, true);
      sTag = S(16, FontStyle.Italic, new Color(0.78f, 0.72f, 0.62f), TextAnchor.UpperLeft, true);
      sBonus = S(15, FontStyle.Normal, new Color(0.9f, 0.95f, 0.85f), TextAnchor.UpperLeft, true);
      sSmall = S(14, FontStyle.Normal, new Color(0.88f, 0.86f, 0.8f), TextAnchor.UpperLeft, true);
      sMore = S(14, FontStyle.Italic, new Color(0.72f, 0.66f, 0.56f), TextAnchor.UpperLeft, true);
      sPowerName = S(16, FontStyle.Bold, gold, TextAnchor.UpperLeft, false);
      sPower = S(14, FontStyle.Normal, new Color(0.88f, 0.86f, 0.8f), TextAnchor.UpperLeft, true);
      sFoot = S(17, FontStyle.Normal, new Color(0.75f, 0.7f, 0.6f), TextAnchor.MiddleCenter, true);
      sHeader = S(21, FontStyle.Bold, gold, TextAnchor.UpperLeft, true);
      sBig = S(17, FontStyle.Normal, new Color(0.9f, 0.9f, 0.85f), TextAnchor.UpperLeft, true);
      sLoreBig = S(16, FontStyle.Italic, new Color(0.85f, 0.82f, 0.76f), TextAnchor.UpperLeft, true);

      sButton = new GUIStyle(GUI.skin.button) { fontSize = 19, fontStyle = FontStyle.Bold };
      if (font != null) sButton.font = font;
      sButton.normal.background = Solid(new Color(0.42f, 0.27f, 0.12f));
      sButton.hover.background = Solid(new Color(0.6f, 0.4f, 0.18f));
      sButton.active.background = Solid(new Color(0.3f, 0.18f, 0.08f));
      sButton.normal.textColor = sButton.hover.textColor = sButton.active.textColor = new Color(1f, 0.93f, 0.8f);
      // A copy of sButton with the same grey on every state, so it gives no hover feedback. It is
      // drawn for Chosen and unavailable buttons, and their GUI.Button result is ignored.
      sButtonOff = new GUIStyle(sButton);
      sButtonOff.normal.background = sButtonOff.hover.background = sButtonOff.active.background = Solid(new Color(0.22f, 0.2f, 0.18f));
      sButtonOff.normal.textColor = sButtonOff.hover.textColor = sButtonOff.active.textColor = new Color(0.65f, 0.62f, 0.58f);
    }

    /// <summary>
    /// Returns RRGGBB without a leading '#'; callers add it inside their &lt;color&gt; tags.
    /// </summary>
    private static string Hex(Color c) { return ColorUtility.ToHtmlStringRGB(c); }

    // World and respec show your own look. Building a character shows the one in the box until you
    // try another race on, and then it shows that one.
    private Player ScreenPlayer(Mode m) { return m == Mode.Creator ? Patches.PreviewPlayer() : Player.m_localPlayer; }
    /// <summary>
    /// In creator mode the current race is the pending CreatorChoice, since the character is not
    /// saved yet.
    /// </summary>
    private RaceDef CurrentOf(Mode m, Player p) { return m == Mode.Creator ? CreatorChoice : Effects.GetRace(p); }
    /// <summary>
    /// Creator and respec always let you pick; respec costs and cooldowns are checked later in
    /// Respec.TryChange. In world mode a pick is allowed only without a race or when the config
    /// allows race changes.
    /// </summary>
    private static bool CanChoose(Mode m, RaceDef current)
    {
      if (m == Mode.Creator || m == Mode.Respec) return true;
      return current == null || Plugin.AllowRaceChange.Value;
    }

    internal void OnGUI()
    {
      if (!Open)
      {
        var fs = FejdStartup.instance;
        // The top button draws only while the screen is closed, the creator is active, no local
        // player exists and the new-character panel is showing. It scales with screen height: at
        // 1440 pixels s is about 1.33, which gives a 533x59 button and a font of 27.
        if (creatorActive && Player.m_localPlayer == null && fs != null && fs.m_newCharacterPanel != null && fs.m_newCharacterPanel.activeInHierarchy)
        {
          Styles();
          float s = Screen.height / H;
          Rect br = new Rect(Screen.width / 2f - 200f * s, 14f * s, 400f * s, 44f * s);
          var oldFs = sButton.fontSize;
          sButton.fontSize = Mathf.RoundToInt(20f * s);
          if (GUI.Button(br, "Race: " + (CreatorChoice != null ? CreatorChoice.Name : "none") + "  (change)", sButton))
          {
            mode = Mode.Creator; Open = true;
          }
          // sButton is shared with the full screen, so its font size is put back after the scaled
          // draw.
          sButton.fontSize = oldFs;
        }
        return;
      }
      Styles();
      // A lower depth draws this GUI over other OnGUI layers.
      GUI.depth = -2000;
      // The smaller ratio keeps the aspect and centres the canvas. At 2560x1080 the scale is 1 and
      // ox is 320, which leaves bars at the sides; at 2560x1440 the scale is about 1.33 and both
      // offsets are 0. The dim texture is drawn before the matrix is set, so it covers the bars
      // too.
      float scale = Mathf.Min(Screen.width / W, Screen.height / H);
      float ox = (Screen.width - W * scale) / 2f, oy = (Screen.height - H * scale) / 2f;
      GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), tDim);
      var prev = GUI.matrix;
      // The previous matrix is restored on both return paths, so later GUI code is unaffected.
      GUI.matrix = Matrix4x4.TRS(new Vector3(ox, oy, 0f), Quaternion.identity, new Vector3(scale, scale, 1f));

      if (mode == Mode.Detail)
      {
        Player dp = ScreenPlayer(back);
        RaceDef d = detailRace ?? CurrentOf(back, dp);
        if (d != null) { DrawDetail(dp, d); GUI.matrix = prev; return; }
        // When no race can be shown, the page falls through to the grid of the back mode, or to
        // World if back is Detail itself.
        mode = (back == Mode.Detail) ? Mode.World : back;
      }
      DrawCards();
      GUI.matrix = prev;
    }

    private void DrawCards()
    {
      Player cp = ScreenPlayer(mode);
      RaceDef current = CurrentOf(mode, cp);
      bool canChoose = CanChoose(mode, current);

      GUI.Label(new Rect(0, 14, W, 58), mode == Mode.Respec ? "Be reborn" : "Choose your people", sTitle);
      string sub;
      if (mode == Mode.Respec)
      {
        // In respec the cooldown message takes precedence; after it, a shortage of coins turns the
        // subtitle into a warning.
        int coins = Respec.CoinsOf(cp);
        double cd = Respec.CooldownLeft(cp);
        sub = "You are " + current.Name + ". A new race costs " + Respec.Cost + " coins (you have " + coins + "). Your power becomes ready again.";
        if (cd > 0) sub = "You can change race again in " + Effects.FormatTime(cd) + ".";
        else if (coins < Respec.Cost) sub = "<color=#ff6b5e>A new race costs " + Respec.Cost + " coins; you have " + coins + ".</color>";
      }
      else if (mode == Mode.Creator)
        sub = "Every race is strong at something and needs the others for the rest. Pick the role you want to play for your team.";
      else
        sub = current == null ? "This character has no race yet. Every race is strong at something: pick the role you want to play."
                              : "Your race: " + current.Name + (canChoose ? "  (race change is allowed in the config)" : "");
      GUI.Label(new Rect(0, 70, W, 30), sub, sSub);

      // Four cards to a row. With 8 races: rows = 2, cw = (1920 - 56 - 54) / 4 = 452.5 and ch =
      // (884 - 18) / 2 = 433, so the cards run from y 112 to 996, above the footer at 1010.
      int rows = (Races.All.Count + 3) / 4;
      float cw = (W - 2 * 28f - 3 * 18f) / 4f;
      float ch = (884f - (rows - 1) * 18f) / rows;
      for (int i = 0; i < Races.All.Count; i++)
      {
        RaceDef r = Races.All[i];
        float x = 28f + (i % 4) * (cw + 18f);
        float y = 112f + (i / 4) * (ch + 18f);
        Card(new Rect(x, y, cw, ch), r, r == current, canChoose, cp);
      }

      float rowY = 1010f;
      GUI.Label(new Rect(0, rowY, W, 26), "Race power: " + Plugin.PowerKey.Value + "     Race screen: " + Plugin.MenuKey.Value + "     Change race later: Shift+E at Eikthyr's Vegvisir", sFoot);
      // With no race yet, the close button reads as a postponement.
      string closeText = current == null ? "Decide later" : "Close";
      // A single button centred at 960, or a pair (710 to 950 and 970 to 1210) around the same
      // centre in world mode when you have a race.
      if (mode == Mode.Respec)
      {
        if (GUI.Button(new Rect(840, rowY + 28, 240, 38), "Cancel", sButton)) Open = false;
      }
      else if (mode == Mode.World && current != null)
      {
        if (GUI.Button(new Rect(710, rowY + 28, 240, 38), "My race", sButton)) ShowDetail(current, Mode.World);
        if (GUI.Button(new Rect(970, rowY + 28, 240, 38), closeText, sButton)) Open = false;
      }
      else
      {
        if (GUI.Button(new Rect(840, rowY + 28, 240, 38), closeText, sButton)) Open = false;
      }
    }

    private void Card(Rect r, RaceDef race, bool selected, bool canChoose, Player p)
    {
      Color ac = race.Accent;
      // The border is tLine, grown by e on every side, with the panel drawn over it so that only a
      // frame shows: 4 px at full accent when selected, 2 px at 40% alpha otherwise.
      GUI.color = selected ? ac : new Color(ac.r, ac.g, ac.b, 0.4f);
      float e = selected ? 4f : 2f;
      GUI.DrawTexture(new Rect(r.x - e, r.y - e, r.width + 2 * e, r.height + 2 * e), tLine);
      GUI.color = Color.white;
      GUI.DrawTexture(r, tPanel);
      GUI.color = ac;
      GUI.DrawTexture(new Rect(r.x, r.y, r.width, 5), tLine);
      GUI.color = Color.white;

      float x = r.x + 12, w = r.width - 24;
      float y = r.y + 10;
      // sName is shared, so its colour is set before each card and on the detail page.
      sName.normal.textColor = ac;
      GUI.Label(new Rect(x, y, w, 32), race.Name, sName);
      y += 32;
      GUI.Label(new Rect(x, y, w, 22), race.Role, sRole);
      y += 22;
      var shine = new GUIContent("Shines: " + race.Shines);
      // The Shines text is capped at 36 px, about two lines; the clip style cuts off the rest.
      float shineH = Mathf.Min(sShine.CalcHeight(shine, w), 36);
      GUI.Label(new Rect(x, y, w, shineH), shine, sShine);
      y += shineH + 6;

      // A fixed area at the bottom: portrait with bonuses beside it, then the power, then the
      // button. The bonus list differs per race.
      const float powerRowH = 46f, pad = 12f, pw = 150f;
      // The bottom block is laid out upward from the card's bottom edge. For a card at y 112 with
      // height 433: btnY = 545 - 12 - 36 = 497, powerTop = 497 - 8 - 46 = 443, portraitBottom =
      // 421.
      float btnY = r.yMax - pad - 36;
      float powerTop = btnY - 8 - powerRowH;
      // The 22 px above the power row is kept for the Home line drawn at portraitBottom.
      float portraitBottom = powerTop - 22;
      Rect portrait = new Rect(x, y, pw, pw);
      GUI.DrawTexture(new Rect(portrait.x - 2, portrait.y - 2, portrait.width + 4, portrait.height + 4), tPortraitFrame);
      Texture2D pt = Portraits.Get(race.Id);
      if (pt != null) GUI.DrawTexture(portrait, pt, ScaleMode.StretchToFill);
      float linesX = portrait.xMax + 10f;
      float linesW = r.xMax - pad - linesX;
      float linesBottom = portraitBottom - 4;
      var lines = Plugin.BonusLines(race);
      float cy = y;
      int shown = 0;
      // Bonus lines go beside the portrait until one would pass linesBottom. Every line except the
      // last in the list must also leave 18 px for the overflow label; the last needs none, since
      // nothing follows it. For example, with five lines of which three fit, the label reads "+2
      // more in Details".
      foreach (var raw in lines)
      {
        var content = new GUIContent(Colorize(raw));
        float th = sBonus.CalcHeight(content, linesW);
        bool last = shown == lines.Count - 1;
        if (cy + th > linesBottom - (last ? 0 : 18)) break;
        GUI.Label(new Rect(linesX, cy, linesW, th), content, sBonus);
        cy += th + 1f;
        shown++;
      }
      if (shown < lines.Count)
        GUI.Label(new Rect(linesX, cy, linesW, 18), "+" + (lines.Count - shown) + " more in Details", sMore);
      if (Plugin.HomelandBonuses.Value)
      {
        Homeland.Home home = Homeland.Of(race);
        GUI.Label(new Rect(x, portraitBottom, w, 20), "<color=#9fd08a><b>Home:</b></color> " + home.Name, sSmall);
      }

      GUI.color = new Color(1f, 1f, 1f, 0.06f);
      GUI.DrawTexture(new Rect(x - 4, powerTop - 3, w + 8, powerRowH + 4), tLine);
      GUI.color = Color.white;
      Texture2D pwTex = Portraits.PowerTexture(race.Power);
      float pwX = x;
      if (pwTex != null) { GUI.DrawTexture(new Rect(x, powerTop, 40, 40), pwTex, ScaleMode.StretchToFill); pwX = x + 46; }
      // race.Cooldown decides between the key and "automatic", but the minutes shown come from
      // Plugin.Cooldown(race), rounded: 300 s shows as 5 min.
      string cdText = race.Cooldown > 0 ? Plugin.PowerKey.Value + ", " + Mathf.RoundToInt(Plugin.Cooldown(race) / 60f) + " min" : "automatic";
      GUI.Label(new Rect(pwX, powerTop, w - (pwX - x), 20), "<color=#" + Hex(ac) + ">" + race.PowerName + "</color>  <color=#b8a888>(" + cdText + ")</color>", sPowerName);
      var powerLine = new GUIContent(Plugin.PowerText(race));
      float powerH = Mathf.Min(sPower.CalcHeight(powerLine, w - (pwX - x)), 26);
      GUI.Label(new Rect(pwX, powerTop + 20f, w - (pwX - x), powerH), powerLine, sPower);

      // The current grid mode is passed so that leaving the page returns to this grid.
      if (GUI.Button(new Rect(x, btnY, 130, 36), "Details", sButton)) ShowDetail(race, mode);
      Rect br = new Rect(r.xMax - pad - 150, btnY, 150, 36);
      // A Chosen or unavailable button is drawn in the grey style and does nothing.
      if (selected) GUI.Button(br, "Chosen", sButtonOff);
      else if (!canChoose) GUI.Button(br, "Choose", sButtonOff);
      else if (GUI.Button(br, "Choose", sButton)) Choose(p, race);
    }

    private void DrawDetail(Player p, RaceDef r)
    {
      RaceDef current = CurrentOf(back, p);
      // mine is true only outside the creator, for the local player's own current race; it adds
      // live values, power status and home status.
      bool mine = back != Mode.Creator && p != null && p == Player.m_localPlayer && r == current;
      // The race you already have can never be chosen again from its page.
      bool canChoose = CanChoose(back, current) && r != current;

      Rect panel = new Rect(150, 40, 1620, 1000);
      GUI.color = r.Accent;
      GUI.DrawTexture(new Rect(panel.x - 3, panel.y - 3, panel.width + 6, panel.height + 6), tLine);
      GUI.color = Color.white;
      GUI.DrawTexture(panel, tPanel);
      GUI.color = r.Accent;
      GUI.DrawTexture(new Rect(panel.x, panel.y, panel.width, 6), tLine);
      GUI.color = Color.white;

      float btnTop = panel.yMax - 58;
      float colA = panel.x + 30;
      const float colAw = 450f;
      float y = panel.y + 22;
      limitY = btnTop - 10;   // the text does not run over the buttons at the bottom edge
      sName.normal.textColor = r.Accent;
      GUI.Label(new Rect(colA, y, colAw, 36), r.Name + (mine ? "  <size=18><color=#b8a888>(you)</color></size>" : ""), sName);
      y += 36;
      GUI.Label(new Rect(colA, y, colAw, 24), r.Tagline, sTag);
      y += 28;
      Texture2D pt = Portraits.Get(r.Id);
      GUI.DrawTexture(new Rect(colA - 2, y - 2, 304, 304), tPortraitFrame);
      if (pt != null) GUI.DrawTexture(new Rect(colA, y, 300, 300), pt, ScaleMode.StretchToFill);
      float powerX = colA + 300f + 14f;
      float powerW = colAw - 300f - 14f;
      Texture2D pwIcon = Portraits.PowerTexture(r.Power);
      if (pwIcon != null) GUI.DrawTexture(new Rect(powerX, y, 64, 64), pwIcon, ScaleMode.StretchToFill);
      GUI.Label(new Rect(powerX, y + 70, powerW, 24), "<b>Shines</b>", sRole);
      var shine = new GUIContent(r.Shines);
      GUI.Label(new Rect(powerX, y + 94, powerW, sShine.CalcHeight(shine, powerW)), shine, sShine);
      // 314 is the 300 px portrait plus a 14 px gap.
      y += 314;
      y = Section(colA, colAw, y, "Role in a team: " + r.Role);
      y = Line(colA, colAw, y, r.RoleText);
      y += 4;
      y = Line(colA, colAw, y, "<b><color=#9fd08a>Best at</color></b>");
      // Missing strength or weakness arrays count as empty.
      foreach (var s in r.Strengths ?? new string[0]) y = Line(colA, colAw, y, "<color=#9fd08a>+</color> " + s);
      y = Line(colA, colAw, y + 2, "<b><color=#ffb04d>Not built for</color></b>");
      foreach (var s in r.WeakSpots ?? new string[0]) y = Line(colA, colAw, y, "<color=#ffb04d>-</color> " + s);
      // The lore is drawn only when at least 40 px remain above the limit.
      if (y + 40f < limitY) { y += 8; y = LoreLine(colA, colAw, y, r.Lore); }

      // Stats and power are on their own side, in two columns, so the long lore still has room.
      float colB = panel.x + 530f;
      float wB = panel.xMax - colB - 30f;
      // The right column starts again at the top of the panel.
      y = panel.y + 22;
      y = Section(colB, wB, y, mine ? "What your blood gives you" : "Bonuses");
      // Live figures are appended only on your own race's page.
      foreach (var b in Plugin.BonusLines(r)) y = Line(colB, wB, y, Colorize(b) + (mine ? Live(p, r, b) : ""));
      y = Section(colB, wB, y + 8, "Power: " + r.PowerName);
      y = Line(colB, wB, y, (r.Cooldown > 0 ? "<color=#b8a888>Key " + Plugin.PowerKey.Value + ", cooldown " + Mathf.RoundToInt(Plugin.Cooldown(r) / 60f) + " min.</color> " : "<color=#b8a888>Automatic.</color> ") + Plugin.PowerText(r));
      if (mine)
      {
        y = Line(colB, wB, y, PowerStatus(p, r));
        // The bar is at most 520 px wide.
        if (r.Berserk) y = AdrenalineBar(colB, Mathf.Min(wB, 520f), y);
      }
      if (Plugin.HomelandBonuses.Value)
      {
        Homeland.Home home = Homeland.Of(r);
        y = Section(colB, wB, y + 8, "Home: " + home.Name);
        y = Line(colB, wB, y, home.Text);
        if (mine)
        {
          bool there = Homeland.AtHome(p, r);
          string where = p.InInterior() ? "underground" : p.GetCurrentBiome().ToString();
          y = Line(colB, wB, y, there ? "<color=#9fd08a>You are home: the bonus is active.</color>" : "<color=#b8a888>You are in " + where + ": no home bonus here.</color>");
          // For this race id an extra line shows whether night is active.
          if (r.Id == "frostborn")
            y = Line(colB, wB, y, Homeland.IsNight() ? "<color=#9ed1ff>Night: Starlit Hunt is active, and you cannot get Cold.</color>" : "<color=#b8a888>Day: Starlit Hunt returns at night.</color>");
        }
      }
      y = Section(colB, wB, y + 8, "Costs");
      var pen = Plugin.Penalties(r);
      if (pen.Count == 0) y = Line(colB, wB, y, "<color=#9fd08a>None.</color>");
      else foreach (var penLine in pen) y = Line(colB, wB, y, "<color=#ff6b5e>- " + penLine + "</color>");
      limitY = float.MaxValue;   // the buttons sit in the panel's own bottom strip

      float bx = panel.x + 30;
      if (mine)
      {
        // On your own page this button returns to the grid of the back mode.
        if (GUI.Button(new Rect(bx, btnTop, 260, 40), "Compare all races", sButton)) mode = back;
      }
      else
      {
        if (GUI.Button(new Rect(bx, btnTop, 200, 40), "Back", sButton)) mode = back;
        if (canChoose && GUI.Button(new Rect(bx + 220, btnTop, 280, 40), "Choose " + r.Name, sButton))
        {
          // The mode is restored before Choose, because Choose picks its respec, creator or world
          // branch from mode; left at Detail, it would take the world branch.
          mode = back;
          Choose(p, r);
        }
      }
      GUI.Label(new Rect(panel.x + 540f, btnTop + 8f, panel.width - 800f, 26), "Race screen: " + Plugin.MenuKey.Value, sFoot);
      if (GUI.Button(new Rect(panel.xMax - 30 - 200, btnTop, 200, 40), back == Mode.Creator ? "Back" : "Close", sButton))
      {
        // From the creator this returns to the creator grid instead of closing.
        if (back == Mode.Creator) mode = Mode.Creator; else Open = false;
      }
    }

    // A section, skipped when it would fall under the buttons. Nothing is drawn that cannot be read.
    private float limitY = float.MaxValue;
    private float Section(float x, float w, float y, string title)
    {
      // The header and its rule need 34 px. When they do not fit, y is returned unchanged, so
      // later calls test against the same limit.
      if (y + 34 > limitY) return y;
      GUI.Label(new Rect(x, y, w, 28), title, sHeader);
      GUI.color = new Color(0.95f, 0.82f, 0.55f, 0.35f);
      GUI.DrawTexture(new Rect(x, y + 29, w, 1), tLine);
      GUI.color = Color.white;
      return y + 34;
    }
    private float Line(float x, float w, float y, string text)
    {
      var content = new GUIContent(text);
      // The height is measured with wrapping at width w. A line that would pass limitY is skipped
      // with y unchanged, so a later, shorter line can still be drawn.
      float h = sBig.CalcHeight(content, w);
      if (y + h > limitY) return y;
      GUI.Label(new Rect(x, y, w, h), content, sBig);
      return y + h + 2;
    }
    private float LoreLine(float x, float w, float y, string text)
    {
      var content = new GUIContent(text);
      float h = sLoreBig.CalcHeight(content, w);
      if (y + h > limitY) return y;
      GUI.Label(new Rect(x, y, w, h), content, sLoreBig);
      return y + h + 2;
    }

    // What you have right now from a skill line, an armor line or the pouch line.
    private static string Live(Player p, RaceDef r, string line)
    {
      // A line is matched by ending in a space plus the skill name. The first matching non-None
      // skill gives the raw level and the level after status effects modify it, for example "20 ->
      // 25".
      foreach (var sk in new[] { r.Skill1, r.Skill2, r.Skill3, r.Skill4 })
      {
        if (sk == Skills.SkillType.None || !line.EndsWith(" " + Races.SkillName(sk))) continue;
        float now = p.GetSkills().GetSkillLevel(sk);
        float with = now;
        p.GetSEMan().ModifySkillLevel(sk, ref with);
        return "  <color=#b8a888>(your " + Races.SkillName(sk) + ": " + now.ToString("0") + " -> " + with.ToString("0") + ")</color>";
      }
      if (r.ArmorStyle && line.StartsWith("Each light"))
      {
        // For example, 3 light pieces at a per-piece speed of 0.02 show +6%; the medium armor
        // bonus is the sum of each medium piece's armor times its configured factor.
        int light = 0, med = 0; float bonus = 0f;
        foreach (var it in ArmorClasses.Worn(p))
        {
          var cat = ArmorClasses.Of(it);
          if (cat == ArmorCategory.Light) light++;
          if (cat == ArmorCategory.Medium) { med++; bonus += it.GetArmor() * Plugin.MediumArmorPerPiece.Value; }
        }
        return "  <color=#b8a888>(wearing " + light + " light, " + med + " medium: +" + Mathf.RoundToInt(light * Plugin.LightSpeedPerPiece.Value * 100f) + "% speed, +" + bonus.ToString("0") + " armor)</color>";
      }
      if (r.Berserk && line.StartsWith("Heavy armor"))
      {
        int heavy = 0; float kept = 0f;
        foreach (var it in ArmorClasses.Worn(p))
        {
          if (ArmorClasses.Of(it) != ArmorCategory.Heavy) continue;
          heavy++;
          // Negative movement modifiers of heavy pieces are added up as a positive amount: two
          // pieces at -0.05 show "10% speed kept".
          if (it.m_shared.m_movementModifier < 0f) kept -= it.m_shared.m_movementModifier;
        }
        return "  <color=#b8a888>(wearing " + heavy + " heavy: " + Mathf.RoundToInt(kept * 100f) + "% speed kept)</color>";
      }
      if (r.Pouch && line.Contains("pouch"))
      {
        // With no pouch the count shows 0.
        return "  <color=#b8a888>(pouch: " + (Dwegir.Pouch != null ? Dwegir.Pouch.NrOfItems() : 0) + "/2 used)</color>";
      }
      return "";
    }
    private static string PowerStatus(Player p, RaceDef r)
    {
      if (r.Berserk)
      {
        // In rage the seconds left are rounded up; otherwise adrenaline is rounded down against
        // its configured maximum.
        string rage = Berserkir.InRage
          ? "<color=#ff6b5e><b>RAGE</b>: " + Mathf.CeilToInt(Berserkir.RageSecondsLeft) + " s left</color>"
          : "Adrenaline " + Mathf.FloorToInt(Berserkir.Adrenaline) + " / " + Plugin.AdrenalineMax.Value;
        if (Berserkir.FrenzyStacks > 0)
          rage += "   <color=#ffab73>Axe frenzy: " + Berserkir.FrenzyStacks + " (+" + Mathf.RoundToInt(Berserkir.FrenzyStacks * Plugin.FrenzySpeedPerStack.Value * 100f) + "% attack speed)</color>";
        return rage;
      }
      // Races without berserk show a countdown while recharging, and the key once ready.
      double left = Effects.PowerSecondsLeft(p, r);
      return left > 0 ? "<color=#ffb04d>Recharging: " + Effects.FormatTime(left) + "</color>" : "<color=#9fd08a>Ready - press " + Plugin.PowerKey.Value + "</color>";
    }
    private float AdrenalineBar(float x, float w, float y)
    {
      if (y + 24 > limitY) return y;
      // Max(1, ...) keeps each divisor at least 1, and Clamp01 keeps the fill between empty and
      // full. For w 520 and half adrenaline the fill is 259 px wide, inset 1 px inside the dark
      // track.
      float frac = Berserkir.InRage
        ? Mathf.Clamp01(Berserkir.RageSecondsLeft / Mathf.Max(1f, Plugin.RageSeconds.Value))
        : Mathf.Clamp01(Berserkir.Adrenaline / Mathf.Max(1f, Plugin.AdrenalineMax.Value));
      GUI.color = new Color(0f, 0f, 0f, 0.6f);
      GUI.DrawTexture(new Rect(x, y + 4, w, 14), tLine);
      GUI.color = Berserkir.InRage ? new Color(1f, 0.3f, 0.25f) : new Color(0.95f, 0.6f, 0.2f);
      GUI.DrawTexture(new Rect(x + 1, y + 5, (w - 2) * frac, 12), tLine);
      GUI.color = Color.white;
      return y + 24;
    }

    private static string Colorize(string line)
    {
      // The default is a plus tick with a light green.
      string col = "d9f2c9", tick = "<color=#9fd08a>+</color> ";
      string l = line.ToLowerInvariant();
      // The tests run in order and the first match wins, so a line starting with "no " is always a
      // red cost even if it names health. "+10 max health" takes the health colour, and "+5 carry
      // weight" falls through to the blue default.
      if (l.StartsWith("no ") || l.Contains("costs hp")) { col = "ff6b5e"; tick = "<color=#ff6b5e>-</color> "; }
      else if (l.Contains("frost resistance")) col = "9ed1ff";
      else if (l.Contains("fire resistance")) col = "ff9a4d";
      else if (l.Contains("poison resistance")) col = "9be07f";
      else if (l.Contains("lightning resistance")) col = "ffe066";
      else if (l.Contains("health")) col = "ff8f8f";
      else if (l.Contains("stamina")) col = "ffd45e";
      else if (l.Contains("eitr")) col = "c3a0ff";
      else if (l.Contains("gold")) col = "ffd700";
      else if (l.Contains("damage") || l.Contains("axes")) col = "ffab73";
      else if (l.Contains("armor") || l.Contains("jump")) col = "c9d6e3";
      // A positive number without a more specific colour takes the common blue.
      else if (l.StartsWith("+") && !l.Contains("%")) col = "8fd3ff";
      return tick + "<color=#" + col + ">" + line + "</color>";
    }

    private void Choose(Player p, RaceDef r)
    {
      // In respec the screen closes only when TryChange succeeds; on failure it stays open.
      if (mode == Mode.Respec)
      {
        if (p != null && Respec.TryChange(p, r)) Open = false;
        return;
      }
      if (mode == Mode.Creator)
      {
        CreatorChoice = r;
        // The pick goes onto the preview player, when one exists, together with the look preset
        // from the creator's customizer; CreatorChoice is kept whether or not a preview exists.
        if (p != null) { Effects.SetRace(p, r); Looks.ApplyPreset(p, r, Patches.CreatorCustomizer()); }
        Plugin.Log.LogInfo("Character creator: race " + r.Name + " chosen; look preset applied.");
        Open = false;
        return;
      }
      if (p == null) return;
      // The old race is read before SetRace so the log can name it.
      RaceDef old = Effects.GetRace(p);
      Effects.SetRace(p, r);
      Looks.ApplyInWorld(p, r);
      Effects.Tick(p);                 // the status hint updates at once, not on the next tick
      p.Message(MessageHud.MessageType.Center, "You are " + r.Name + ". Power: " + r.PowerName + " (" + Plugin.PowerKey.Value + ")");
      Plugin.Log.LogInfo(p.GetPlayerName() + " chose race " + r.Name + (old != null ? " (was " + old.Name + ")" : "") + ".");
      Open = false;
    }

    // Shown when Races of Valheim is also loaded. One box, centered, at the top of the screen.
    private static GUIStyle noticeStyle;
    /// <summary>
    /// Static, so it can be called without an instance. The style is built on the first call and
    /// keeps the font size scaled from the screen height at that moment. The box is half the screen
    /// width, centred, and 5% of the screen high.
    /// </summary>
    internal static void DrawDisabledNotice()
    {
      if (noticeStyle == null)
      {
        noticeStyle = new GUIStyle(GUI.skin.box)
        {
          fontSize = Mathf.RoundToInt(16 * Screen.height / H),
          wordWrap = true,
          alignment = TextAnchor.MiddleCenter
        };
        noticeStyle.normal.textColor = new Color(1f, 0.85f, 0.6f);
      }
      float w = Screen.width * 0.5f;
      GUI.Box(new Rect((Screen.width - w) / 2f, 8, w, Screen.height * 0.05f),
        "BraroTro is switched off because Races of Valheim is enabled. Disable Races of Valheim in r2modman to use BraroTro.", noticeStyle);
    }
  }
}
