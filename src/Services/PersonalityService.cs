/*
 * Runs a spending-personality quiz: a fixed bank of weighted multiple-choice questions and six
 * result profiles are built once, turned into a self-contained HTML page, and the answers are
 * scored back into one profile. The page gets only each question's prompt, scene name and option
 * texts. It shows the questions one at a time and posts the chosen option indices back through the
 * WebView2 message channel, so the weights stay on the C# side. Score sums the weights of the
 * chosen options per trait and scales each trait against the most the full question set could
 * award. It then picks the profile whose formula over those scaled traits is highest. ResultJson
 * shapes a profile into the field names the page's result view reads, and a separate HTML report
 * lays out every question, weight and formula for inspection.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CynoVo;
using CynoVo.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CynoVo.Services
{
    /// <summary>
    /// Holds only static state, filled once by the static constructor, so every caller shares the
    /// same question bank and profile table.
    /// </summary>
    public static class PersonalityService
    {
        /// <summary>
        /// The order of this list and of each question's options is part of the contract with the
        /// quiz page. An answer is a position, so answers[0] = 2 means the third option of the
        /// first question. Reordering options changes what earlier saved answer lists mean.
        /// </summary>
        public static readonly List<PersonaQuestion> Questions;

        /// <summary>
        /// Keyed by the short names that Score's formula dictionary produces. Each key there must
        /// exist here, or the lookup that builds the result throws KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<string, PersonaResult> Archetypes;

        // Quiz deck: vanilla HTML/CSS/JS with wobbly SVG character scenes (CSS keyframes, no libraries).
        private const string DeckTemplate = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><style>\n:root{--accent:#7C6CFF;--accent2:#4CC9F0}\n*{box-sizing:border-box}\nbody{margin:0;height:100vh;overflow:hidden;background:radial-gradient(1200px 600px at 50% -10%,#1b2340,#0F1420 60%);\n     color:#E2E8F0;font-family:'Segoe UI',sans-serif;display:flex;align-items:center;justify-content:center}\n.card{width:min(760px,92vw);text-align:center;padding:10px 24px}\n.stage{height:210px;display:flex;align-items:flex-end;justify-content:center;margin-bottom:6px}\n.prompt{font-size:24px;font-weight:800;line-height:1.25;margin:10px 0 22px;min-height:64px}\n.opts{display:grid;gap:12px}\n.opt{background:#151B2C;border:1.5px solid #2A3348;border-radius:14px;padding:15px 18px;font-size:15.5px;\n     color:#E2E8F0;cursor:pointer;transition:transform .12s,border-color .12s,background .12s;text-align:left}\n.opt:hover{transform:translateY(-2px);border-color:var(--accent);background:#1a2136}\n.dots{display:flex;gap:7px;justify-content:center;margin-top:22px}\n.dot{width:9px;height:9px;border-radius:50%;background:#2A3348;transition:background .2s,transform .2s}\n.dot.on{background:var(--accent);transform:scale(1.25)} .dot.done{background:var(--accent2)}\n.intro h1{font-size:30px;margin:6px 0} .intro p{color:#94A3B8;font-size:15px;line-height:1.6;max-width:560px;margin:8px auto 20px}\n.btn{background:linear-gradient(135deg,var(--accent),var(--accent2));border:0;color:#fff;font-weight:700;font-size:16px;\n     padding:14px 30px;border-radius:14px;cursor:pointer}\n.btn.ghost{background:transparent;border:1.5px solid #2A3348;color:#94A3B8;font-size:14px;padding:11px 20px;margin-top:10px}\n.disclaimer{color:#5B677E;font-size:11.5px;margin-top:18px;max-width:520px;margin-left:auto;margin-right:auto}\n/* result */\n.rEmoji{font-size:64px} .rName{font-size:30px;font-weight:800;margin:2px 0}\n.rTag{color:var(--accent2);font-size:16px;margin-bottom:14px}\n.rDesc{color:#cbd5e1;font-size:14.5px;line-height:1.6;max-width:600px;margin:0 auto 16px}\n.panel{background:#151B2C;border:1px solid #232B3E;border-radius:14px;padding:14px 18px;margin:10px auto;max-width:600px;text-align:left}\n.panel h3{margin:0 0 8px;font-size:13px;color:#94A3B8;text-transform:uppercase;letter-spacing:.05em}\n.chip{display:inline-block;background:#232B3E;border-radius:20px;padding:5px 12px;font-size:12.5px;margin:3px 4px 3px 0}\n.li{font-size:13.5px;margin:5px 0;color:#e2e8f0}\n.fade{animation:fade .45s ease} @keyframes fade{from{opacity:0;transform:translateY(10px)}to{opacity:1}}\n/* character animations */\n.bob{animation:bob 1.6s ease-in-out infinite} @keyframes bob{0%,100%{transform:translateY(0)}50%{transform:translateY(-12px)}}\n.sway{transform-origin:bottom center;animation:sway 2s ease-in-out infinite} @keyframes sway{0%,100%{transform:rotate(-5deg)}50%{transform:rotate(5deg)}}\n.tap{transform-origin:bottom;animation:tap .5s ease-in-out infinite} @keyframes tap{0%,100%{transform:scaleY(1)}50%{transform:scaleY(.86)}}\n.spin{transform-origin:center;animation:spin 6s linear infinite} @keyframes spin{to{transform:rotate(360deg)}}\n.pop{animation:pop 1.3s ease-in-out infinite} @keyframes pop{0%,100%{transform:scale(1)}50%{transform:scale(1.15)}}\n.shake{animation:shake .4s ease-in-out infinite} @keyframes shake{0%,100%{transform:translateX(0)}25%{transform:translateX(-3px)}75%{transform:translateX(3px)}}\n.float{animation:float 3s ease-in-out infinite} @keyframes float{0%,100%{transform:translateY(0)}50%{transform:translateY(-16px)}}\n</style></head><body>\n<div class=\"card\" id=\"card\"></div>\n<script>\nconst QUESTIONS = /*__QUESTIONS__*/null;\nlet i = 0; const answers = [];\nconst card = document.getElementById('card');\n\nfunction scene(id){\n  const skin='#F0B37E', hair='#3b2a20', shirt='#7C6CFF', shirt2='#4CC9F0';\n  const head=(cls='')=>`<circle cx=\"90\" cy=\"60\" r=\"26\" fill=\"${skin}\"/><path d=\"M64 54 q26 -34 52 0\" fill=\"${hair}\"/>`;\n  const body=(c=shirt)=>`<rect x=\"64\" y=\"86\" width=\"52\" height=\"60\" rx=\"16\" fill=\"${c}\"/>`;\n  const legs=`<rect x=\"72\" y=\"144\" width=\"14\" height=\"34\" rx=\"6\" fill=\"#2A3348\"/><rect x=\"94\" y=\"144\" width=\"14\" height=\"34\" rx=\"6\" fill=\"#2A3348\"/>`;\n  const S=(inner)=>`<svg width=\"200\" height=\"200\" viewBox=\"0 0 180 200\">${inner}</svg>`;\n  switch(id){\n    case 'impulse': // reaching for a shiny item\n      return S(`<g class=\"bob\">${head()}${body()}${legs}<rect x=\"112\" y=\"92\" width=\"16\" height=\"30\" rx=\"7\" fill=\"${skin}\"/></g>\n        <g class=\"pop\"><rect x=\"128\" y=\"70\" width=\"26\" height=\"26\" rx=\"6\" fill=\"${shirt2}\"/><text x=\"141\" y=\"89\" font-size=\"16\" text-anchor=\"middle\">✨</text></g>`);\n    case 'social': // three figures\n      return S(`<g class=\"bob\"><circle cx=\"50\" cy=\"70\" r=\"18\" fill=\"${skin}\"/><rect x=\"34\" y=\"90\" width=\"32\" height=\"42\" rx=\"12\" fill=\"${shirt}\"/></g>\n        <g class=\"bob\" style=\"animation-delay:.3s\"><circle cx=\"92\" cy=\"60\" r=\"20\" fill=\"${skin}\"/><rect x=\"72\" y=\"82\" width=\"40\" height=\"52\" rx=\"14\" fill=\"${shirt2}\"/></g>\n        <g class=\"bob\" style=\"animation-delay:.6s\"><circle cx=\"134\" cy=\"70\" r=\"18\" fill=\"${skin}\"/><rect x=\"118\" y=\"90\" width=\"32\" height=\"42\" rx=\"12\" fill=\"#F72585\"/></g>\n        <text x=\"90\" y=\"30\" font-size=\"20\" text-anchor=\"middle\" class=\"pop\">🥂</text>`);\n    case 'stress':\n      return S(`<g class=\"shake\">${head()}${body('#94A3B8')}${legs}</g>\n        <text x=\"140\" y=\"52\" font-size=\"20\" class=\"pop\">💭</text><text x=\"150\" y=\"86\" font-size=\"14\">💸</text>`);\n    case 'novelty':\n      return S(`<g class=\"bob\">${head()}${body()}${legs}</g>\n        <g class=\"float\"><rect x=\"120\" y=\"40\" width=\"34\" height=\"34\" rx=\"8\" fill=\"${shirt2}\"/><text x=\"137\" y=\"64\" font-size=\"18\" text-anchor=\"middle\">📱</text></g>\n        <text x=\"52\" y=\"60\" font-size=\"16\" class=\"pop\">✨</text>`);\n    case 'focus': // juggling / distracted\n      return S(`<g>${head()}${body()}${legs}</g>\n        <text x=\"52\" y=\"50\" font-size=\"20\" class=\"float\">🟣</text>\n        <text x=\"128\" y=\"46\" font-size=\"20\" class=\"float\" style=\"animation-delay:.5s\">🔵</text>\n        <text x=\"92\" y=\"30\" font-size=\"20\" class=\"float\" style=\"animation-delay:1s\">🟡</text>`);\n    case 'status':\n      return S(`<g class=\"bob\">${head()}${body('#FFB703')}${legs}</g><text x=\"140\" y=\"70\" font-size=\"22\" class=\"pop\">💎</text>`);\n    case 'generous':\n      return S(`<g class=\"bob\">${head()}${body()}${legs}<rect x=\"112\" y=\"96\" width=\"18\" height=\"18\" rx=\"4\" fill=\"${shirt2}\"/></g>\n        <text x=\"150\" y=\"80\" font-size=\"20\" class=\"float\">🎁</text>`);\n    case 'routine':\n      return S(`<g class=\"tap\">${head()}${body()}${legs}</g><g class=\"spin\" style=\"transform-origin:150px 60px\"><text x=\"150\" y=\"66\" font-size=\"22\">🕐</text></g>`);\n    default: // planner\n      return S(`<g class=\"bob\">${head()}${body()}${legs}<rect x=\"110\" y=\"94\" width=\"22\" height=\"28\" rx=\"4\" fill=\"#fff\"/><path d=\"M114 104 h14 M114 110 h14\" stroke=\"#7C6CFF\" stroke-width=\"2\"/></g>\n        <text x=\"150\" y=\"52\" font-size=\"18\" class=\"pop\">✅</text>`);\n  }\n}\n\nfunction intro(){\n  card.className='card intro fade';\n  card.innerHTML = `<div class=\"stage\">${scene('planner')}</div>\n    <h1>What's your spending personality?</h1>\n    <p>A quick, playful set of questions about how you think and feel — no right answers.\n       We'll turn it into a budgeting style and goals that actually fit you.</p>\n    <button class=\"btn\" onclick=\"start()\">Start · ${QUESTIONS.length} questions</button>\n    <div class=\"disclaimer\">Just for tailoring suggestions — this is not a psychological or clinical assessment and makes no diagnosis.</div>`;\n}\nfunction start(){ i=0; answers.length=0; render(); }\n\nfunction render(){\n  const q = QUESTIONS[i];\n  card.className='card fade';\n  const dots = QUESTIONS.map((_,k)=>`<div class=\"dot ${k<i?'done':k===i?'on':''}\"></div>`).join('');\n  card.innerHTML = `<div class=\"stage\">${scene(q.scene)}</div>\n    <div class=\"prompt\">${q.prompt}</div>\n    <div class=\"opts\">${q.options.map((o,k)=>`<div class=\"opt\" onclick=\"pick(${k})\">${o}</div>`).join('')}</div>\n    <div class=\"dots\">${dots}</div>`;\n}\nfunction pick(k){\n  answers[i]=k; i++;\n  if(i>=QUESTIONS.length){ finish(); } else { render(); }\n}\nfunction finish(){\n  card.className='card fade';\n  card.innerHTML=`<div class=\"stage\">${scene('planner')}</div><div class=\"prompt\">Reading your answers…</div>`;\n  if(window.chrome&&window.chrome.webview) window.chrome.webview.postMessage(JSON.stringify({type:'answers',answers}));\n}\n\nfunction showResult(r){\n  card.className='card fade';\n  const traitChips = (r.topTraits||[]).map(t=>`<span class=\"chip\">${t}</span>`).join('');\n  const goals=(r.goals||[]).map(g=>`<div class=\"li\">🎯 ${g}</div>`).join('');\n  const tips=(r.tips||[]).map(t=>`<div class=\"li\">💡 ${t}</div>`).join('');\n  card.innerHTML=`<div class=\"rEmoji pop\">${r.emoji}</div>\n    <div class=\"rName\">${r.archetype}</div><div class=\"rTag\">${r.tagline}</div>\n    <div class=\"rDesc\">${r.description}</div>\n    <div style=\"margin-bottom:6px\">${traitChips}</div>\n    <div class=\"panel\"><h3>Recommended budgeting style</h3><div class=\"li\">🧮 ${r.budgetStyle}</div></div>\n    <div class=\"panel\"><h3>Suggested goals</h3>${goals}</div>\n    <div class=\"panel\"><h3>Tips for you</h3>${tips}</div>\n    <button class=\"btn\" onclick=\"done()\">Save &amp; close</button>\n    <button class=\"btn ghost\" onclick=\"start()\">Retake</button>`;\n}\nfunction done(){ if(window.chrome&&window.chrome.webview) window.chrome.webview.postMessage(JSON.stringify({type:'close'})); }\n\nintro();\n</script></body></html>";

        /// <summary>
        /// The runtime runs this once, before the first access to any static member. It is the only
        /// place the two readonly collections are assigned.
        /// </summary>
        static PersonalityService()
        {
            // Twelve questions, each with four options. The weight keys across all options make up
            // the eight trait dimensions that Score normalizes: C, Imp, Nov, Foc, Soc, Sec, Sta
            // and Gen. A new key added here gets a score automatically. It has no effect on the
            // archetype choice unless a formula in Score reads it, and it appears among the top
            // traits only if TopTraitLabels has a label for it.
            Questions = new List<PersonaQuestion>
            {
                new PersonaQuestion
                {
                    // Scene selects the drawing in the page's scene() switch. A value with no case
                    // there, such as 'planner' on the last question, falls through to the default
                    // drawing. DevNote is written only into the developer report and is never sent
                    // to the quiz page.
                    Prompt = "You spot something you didn't plan to buy but really want. You…", Scene = "impulse",
                    DevNote = "Impulse-control probe (OCEAN low-Conscientiousness / high-Impulsivity). Higher Imp weight = more prone to unplanned spend → favors hard category caps and 'safe to spend per day' guidance.",
                    Options = new List<PersonaOption>
                    {
                        new() { Text = "Buy it right away — life's short", W = new() { ["Imp"] = 3, ["Nov"] = 1 } },
                        new() { Text = "Grab it if it's not too pricey", W = new() { ["Imp"] = 2 } },
                        new() { Text = "Add it to a wishlist and sleep on it", W = new() { ["C"] = 2, ["Foc"] = 1 } },
                        new() { Text = "Walk away — it wasn't on my list", W = new() { ["C"] = 3 } }
                    }
                },
                new PersonaQuestion
                {
                    Prompt = "Your ideal Friday night is…", Scene = "social",
                    DevNote = "Extraversion / social-spending probe. High Soc = dining & entertainment are a big budget line → suggest a social-fund category with rollover.",
                    Options = new List<PersonaOption>
                    {
                        new() { Text = "Out with a big group", W = new() { ["Soc"] = 3 } },
                        new() { Text = "Dinner with a couple friends", W = new() { ["Soc"] = 2 } },
                        new() { Text = "Something low-key with one person", W = new() { ["Soc"] = 1 } },
                        new() { Text = "Alone, recharging at home", W = new() { ["Sec"] = 1 } }
                    }
                },
                new PersonaQuestion
                {
                    Prompt = "When money is tight, you feel…", Scene = "stress",
                    DevNote = "Neuroticism / financial-anxiety probe. High Sec = money stress is real → lead with an emergency fund and automated saving to reduce anxiety.",
                    Options = new List<PersonaOption>
                    {
                        new() { Text = "Panicked — I can't stop thinking about it", W = new() { ["Sec"] = 3 } },
                        new() { Text = "Anxious, but I manage", W = new() { ["Sec"] = 2 } },
                        new() { Text = "A little concerned", W = new() { ["Sec"] = 1 } },
                        new() { Text = "Calm — I'll figure it out", W = new() { ["C"] = 1 } }
                    }
                },
                new PersonaQuestion
                {
                    Prompt = "A shiny new gadget or trend drops. You…", Scene = "novelty",
                    DevNote = "Openness / novelty-seeking probe. High Nov = early-adopter spending → budget a 'new things' allowance so it doesn't derail other goals.",
                    Options = new List<PersonaOption>
                    {
                        new() { Text = "Have to try it first", W = new() { ["Nov"] = 3, ["Imp"] = 1 } },
                        new() { Text = "Get it once reviews are good", W = new() { ["Nov"] = 2 } },
                        new() { Text = "Wait until I actually need it", W = new() { ["C"] = 2 } },
                        new() { Text = "Rarely care about new things", W = new() { ["C"] = 1 } }
                    }
                },
                new PersonaQuestion
                {
                    Prompt = "Keeping track of tasks and details is…", Scene = "focus",
                    DevNote = "Attention/focus probe (touches conscientiousness & ADHD-adjacent traits — NON-clinical). Low Foc = automation & alerts matter more than manual logging.",
                    Options = new List<PersonaOption>
                    {
                        new() { Text = "Easy — I love lists and systems", W = new() { ["C"] = 2, ["Foc"] = 3 } },
                        new() { Text = "Fine with a bit of effort", W = new() { ["Foc"] = 2 } },
                        new() { Text = "Hard — I lose track often", W = new() { ["Imp"] = 1 } },
                        new() { Text = "I jump between things constantly", W = new() { ["Imp"] = 2 } }
                    }
                },
                new PersonaQuestion
                {
                    Prompt = "You just got a surprise bonus. First instinct…", Scene = "impulse",
                    DevNote = "Windfall-handling projective. Save/invest answers raise C & Sec (planner/security); treat-myself raises Imp & Sta.",
                    Options = new List<PersonaOption>
                    {
                        new() { Text = "Treat myself now", W = new() { ["Imp"] = 3, ["Sta"] = 1 } },
                        new() { Text = "Split between fun and savings", W = new() { ["C"] = 1, ["Imp"] = 1 } },
                        new() { Text = "Save or invest most of it", W = new() { ["C"] = 3, ["Sec"] = 1 } },
                        new() { Text = "Pay down debt or bills", W = new() { ["C"] = 2, ["Sec"] = 2 } }
                    }
                },
                new PersonaQuestion
                {
                    Prompt = "Buying nice or branded things makes me feel…", Scene = "status",
                    DevNote = "Status-spending probe. High Sta = identity/visible-progress motivation → gamified goals and big-purchase planning land well.",
                    Options = new List<PersonaOption>
                    {
                        new() { Text = "Confident and successful", W = new() { ["Sta"] = 3, ["Soc"] = 1 } },
                        new() { Text = "Good, sometimes", W = new() { ["Sta"] = 2 } },
                        new() { Text = "Neutral — I buy for function", W = new() { ["C"] = 1 } },
                        new() { Text = "I prefer cheap and practical", W = new() { ["C"] = 2 } }
                    }
                },
                new PersonaQuestion
                {
                    Prompt = "How often do you treat friends or help family financially?", Scene = "generous",
                    DevNote = "Agreeableness / generosity probe. High Gen = 'gifts & giving' is a real, often-underbudgeted line → recommend an explicit giving category.",
                    Options = new List<PersonaOption>
                    {
                        new() { Text = "Often — I love giving", W = new() { ["Gen"] = 3 } },
                        new() { Text = "Fairly often", W = new() { ["Gen"] = 2 } },
                        new() { Text = "Occasionally", W = new() { ["Gen"] = 1 } },
                        new() { Text = "Rarely — I stick to my own budget", W = new() { ["C"] = 1 } }
                    }
                },
                new PersonaQuestion
                {
                    Prompt = "Sticking to a routine feels…", Scene = "routine",
                    DevNote = "Conscientiousness vs. openness. Routine-lovers (high C) do well with fixed zero-based budgets; variety-seekers (high Nov) need flexible categories.",
                    Options = new List<PersonaOption>
                    {
                        new() { Text = "Comforting and natural", W = new() { ["C"] = 3, ["Sec"] = 1 } },
                        new() { Text = "Mostly fine", W = new() { ["C"] = 2 } },
                        new() { Text = "A bit boring — I like variety", W = new() { ["Nov"] = 2 } },
                        new() { Text = "Restrictive — I resist it", W = new() { ["Nov"] = 2, ["Imp"] = 2 } }
                    }
                },
                new PersonaQuestion
                {
                    Prompt = "When you shop online, you…", Scene = "impulse",
                    DevNote = "Direct impulse-spending behavior. 'Cart creep' answers strongly raise Imp → overspend alerts and a fun-money envelope are the key features for this user.",
                    Options = new List<PersonaOption>
                    {
                        new() { Text = "Often end up with more than planned", W = new() { ["Imp"] = 3 } },
                        new() { Text = "Sometimes add extras", W = new() { ["Imp"] = 2 } },
                        new() { Text = "Usually stick to the plan", W = new() { ["C"] = 2 } },
                        new() { Text = "Only buy what I came for", W = new() { ["C"] = 3, ["Foc"] = 2 } }
                    }
                },
                new PersonaQuestion
                {
                    Prompt = "For a big financial decision, you prefer to…", Scene = "focus",
                    DevNote = "Decision-style probe. Research/plan → planner (C, Foc). Gut → impulse/novelty. Ask others → agreeableness/security.",
                    Options = new List<PersonaOption>
                    {
                        new() { Text = "Research thoroughly and plan", W = new() { ["C"] = 3, ["Foc"] = 2 } },
                        new() { Text = "Weigh the options briefly", W = new() { ["C"] = 1 } },
                        new() { Text = "Go with my gut", W = new() { ["Imp"] = 2, ["Nov"] = 1 } },
                        new() { Text = "Ask people I trust and follow advice", W = new() { ["Sec"] = 1, ["Gen"] = 1 } }
                    }
                },
                new PersonaQuestion
                {
                    Prompt = "What would make a money app finally 'click' for you?", Scene = "planner",
                    DevNote = "Self-reported feature preference — a direct hint at budgeting style. Maps to Simplifi (safe-to-spend), Monarch (flexible), gamified (status), or Rocket-Money (alerts).",
                    Options = new List<PersonaOption>
                    {
                        new() { Text = "Clear 'what can I spend right now' guidance", W = new() { ["Sec"] = 2, ["C"] = 1 } },
                        new() { Text = "Flexible categories I can fully customize", W = new() { ["Nov"] = 2, ["C"] = 1 } },
                        new() { Text = "Visible goal progress and little wins", W = new() { ["Sta"] = 2 } },
                        new() { Text = "Alerts that stop me overspending", W = new() { ["Imp"] = 2, ["Sec"] = 1 } }
                    }
                }
            };

            // Six profiles whose text is fixed. The trailing empty dictionary and list are
            // placeholders for the per-user trait scores and top-trait labels, which Score fills
            // in on a copy.
            Archetypes = new Dictionary<string, PersonaResult>
            {
                ["Planner"] = new PersonaResult("The Planner", "🗺\uFE0F", "You like a plan and you stick to it.",
                    "You're organized and future-focused. Budgeting feels natural — your risk isn't overspending, it's over-optimizing. A flexible, category-rich budget lets you fine-tune without friction.",
                    "Zero-based / flexible categories (Monarch-style)",
                    new List<string> { "Build or top up a 6-month emergency fund", "Automate investing toward a long-term target", "Set a stretch 'freedom number' goal" },
                    new List<string> { "Use rollovers for non-monthly bills so nothing surprises you", "Review the cashflow Sankey monthly to rebalance", "Don't let perfect budgeting crowd out actually enjoying money" },
                    new Dictionary<string, double>(), new List<string>()),
                ["Impulse Explorer"] = new PersonaResult("The Impulse Explorer", "🚀", "You move fast and love the thrill of the new.",
                    "You're curious and spontaneous — great for experiences, tough on a rigid budget. The fix isn't willpower, it's guardrails: a fun-money envelope you can spend freely, plus alerts that catch cart-creep early.",
                    "Safe-to-spend-per-day + overspend alerts (Simplifi / Rocket-Money style)",
                    new List<string> { "A 'fun money' envelope you can spend guilt-free", "A 24-hour rule fund for big wants", "One savings goal with visible, fast progress" },
                    new List<string> { "Set hard category caps and turn on overspend alerts", "Automate savings on payday before it can be spent", "Use the per-day 'safe to spend' number as your daily anchor" },
                    new Dictionary<string, double>(), new List<string>()),
                ["Social Spender"] = new PersonaResult("The Social Spender", "🥂", "Your money follows your people.",
                    "You value connection, and dining, gifts, and going out are where your budget flexes. That's fine — the trick is to plan for it on purpose so social spending funds joy instead of guilt.",
                    "Flexible categories with a generous social/dining line (Monarch-style)",
                    new List<string> { "A dedicated 'social & dining' fund with rollover", "A gifts & celebrations sinking fund", "A group-trip or event savings goal" },
                    new List<string> { "Budget social spending explicitly instead of pretending it's zero", "Let dining roll over so a quiet month funds a big one", "Split the bill in-app and track who owes what" },
                    new Dictionary<string, double>(), new List<string>()),
                ["Security Seeker"] = new PersonaResult("The Security Seeker", "🛡\uFE0F", "Peace of mind is the real goal.",
                    "Money stress weighs on you, so the best budget is one that lowers anxiety: a solid safety net, automated saving, and a clear 'you're okay' number you can check anytime.",
                    "Safe-to-spend with a cash buffer (Simplifi-style)",
                    new List<string> { "A starter emergency fund ($1,000), then 3–6 months of expenses", "Automatic monthly transfers to savings", "A 'sleep-well' buffer in checking" },
                    new List<string> { "Automate savings so safety doesn't depend on willpower", "Watch the 'left to spend' number, not every transaction", "Revisit goals quarterly — steady beats perfect" },
                    new Dictionary<string, double>(), new List<string>()),
                ["Minimalist"] = new PersonaResult("The Minimalist", "🍃", "Less, but better.",
                    "You're disciplined and unbothered by trends, so you don't need a complicated system. A handful of categories and an aggressive savings rate will do more for you than any app feature.",
                    "Simple 3–5 category budget + high savings rate",
                    new List<string> { "A high savings-rate target (e.g., 30%+)", "An early-independence / invest goal", "A 'one-in-one-out' possessions rule" },
                    new List<string> { "Keep categories few — complexity is friction you don't need", "Funnel the surplus straight to investing", "Track net worth trend more than daily spend" },
                    new Dictionary<string, double>(), new List<string>()),
                ["Status Spender"] = new PersonaResult("The Status Spender", "✨", "You buy the feeling, not just the thing.",
                    "Appearance and achievement motivate you, which is powerful when pointed at goals. Turn that drive into visible progress bars and planned big purchases so status spending builds wealth instead of draining it.",
                    "Goal-forward budgeting with big-purchase sinking funds",
                    new List<string> { "A sinking fund for the next big 'nice thing'", "A visible net-worth milestone goal", "An experiences-over-things challenge goal" },
                    new List<string> { "Pre-fund big purchases so they're planned, not impulsive", "Use goal progress bars as your motivation engine", "Ask 'does this move a goal forward?' before status buys" },
                    new Dictionary<string, double>(), new List<string>())
            };
        }

        // answers[i] = index of the chosen option for Questions[i].
        public static PersonaResult Score(IReadOnlyList<int> answers)
        {
            // raw accumulates, per trait, the weights of the options actually chosen.
            var raw = new Dictionary<string, double>();
            // possible accumulates, per trait, the largest weight any option of each question
            // offers. For Sta that is 1 + 3 + 2 = 6 from the three questions that mention it.
            var possible = new Dictionary<string, double>();

            // Iterates the question bank, not the answer list. Answers beyond Questions.Count are
            // ignored, and every question counts toward possible whether or not it was answered.
            for (int q = 0; q < Questions.Count; q++)
            {
                // For each trait that any option of this question mentions, the question's maximum
                // is added once. An option that lacks the trait counts as 0 through
                // GetValueOrDefault, so the maximum is never negative while weights stay
                // non-negative.
                var Q = Questions[q];

                // Max possible contribution per dimension for this question.
                foreach (var dim in Q.Options.SelectMany(o => o.W.Keys).Distinct())
                    possible[dim] = possible.GetValueOrDefault(dim) + Q.Options.Max(o => o.W.GetValueOrDefault(dim));

                // A missing answer adds nothing to raw but its maximum is already in possible.
                // Stopping early therefore lowers every affected trait's score rather than
                // skipping the question.
                if (q < answers.Count)
                {
                    // Out-of-range indices are pulled to the nearest valid option instead of
                    // throwing. With four options, -1 scores as option 0 and 9 scores as option 3.
                    int choice = Math.Clamp(answers[q], 0, Q.Options.Count - 1);
                    // Only the chosen option's weights are added. Because that option's weight for
                    // a trait never exceeds the question's maximum, raw stays at or below possible
                    // for every trait.
                    foreach (var (dim, w) in Q.Options[choice].W)
                        raw[dim] = raw.GetValueOrDefault(dim) + w;
                }
            }

            // Normalize to 0–100 per dimension.
            var norm = new Dictionary<string, double>();
            // Keys come from possible, so norm holds exactly the traits some question can award. A
            // trait with a zero maximum gets 0 instead of dividing by zero. Example: choosing
            // "Confident and successful" (Sta 3) and no other Sta weight gives 3 / 6 × 100 = 50.
            // Math.Round uses banker's rounding by default, so 62.5 becomes 62.
            foreach (var dim in possible.Keys)
                norm[dim] = possible[dim] > 0 ? Math.Round(raw.GetValueOrDefault(dim) / possible[dim] * 100) : 0;

            // Looks up a normalized trait, giving 0 for a trait that is absent from norm.
            double N(string t) => norm.GetValueOrDefault(t);

            // Each profile gets a score from the normalized traits, and the highest wins. Example:
            // C 75, Foc 50, Imp 20, Nov 10, Sta 0 gives Planner 150 + 50 − 20 = 180 and Minimalist
            // 75 + 90 − 0 = 165, so Planner wins. Scores can be negative, and OrderByDescending is
            // stable, so a tie goes to the entry the dictionary enumerates first. The formula text
            // shown in the developer report is separate and must be kept matching by hand.
            string archetype = new Dictionary<string, double>
            {
                ["Planner"] = N("C") * 2 + N("Foc") - N("Imp"),
                ["Impulse Explorer"] = N("Imp") * 2 + N("Nov") - N("C"),
                ["Social Spender"] = N("Soc") * 2 + N("Gen"),
                ["Security Seeker"] = N("Sec") * 2 - N("Imp"),
                ["Minimalist"] = N("C") + (100 - N("Nov")) - N("Sta"),
                ["Status Spender"] = N("Sta") * 2 + N("Soc")
            }.OrderByDescending(kv => kv.Value).First().Key;
            // Computed from the same normalized map that is attached to the result, so the labels
            // and the Traits values agree.
            var topTraits = TopTraitLabels(norm);
            // The with-expression makes a new record from the shared profile. The static entry
            // keeps its empty placeholders, but as a shallow copy the Goals and Tips lists are the
            // same list objects as in the shared entry.
            return Archetypes[archetype] with { Traits = norm, TopTraits = topTraits };
        }

        /// <summary>
        /// Returns up to three traits with the highest normalized scores, formatted as label plus
        /// rounded value, e.g. "Planful (75)". Traits without a label are skipped, and ties keep
        /// the order in which norm enumerates them.
        /// </summary>
        private static List<string> TopTraitLabels(Dictionary<string, double> norm)
        {
            // Maps each trait key to its display word. A trait key missing here is filtered out of
            // the top-three list rather than causing an error.
            var label = new Dictionary<string, string>
            {
                ["C"] = "Planful", ["Imp"] = "Spontaneous", ["Soc"] = "Social", ["Sec"] = "Security-minded",
                ["Nov"] = "Novelty-seeking", ["Sta"] = "Status-aware", ["Gen"] = "Generous", ["Foc"] = "Detail-focused"
            };
            // The :0 format prints the score with no decimals. Fewer than three entries are
            // returned when fewer labelled traits exist.
            return norm.Where(kv => label.ContainsKey(kv.Key))
                       .OrderByDescending(kv => kv.Value).Take(3)
                       .Select(kv => $"{label[kv.Key]} ({kv.Value:0})").ToList();
        }

        /// <summary>
        /// Produces the complete quiz page as one string, with the question data embedded directly
        /// in the script so the page needs no further input to run.
        /// </summary>
        public static string BuildTestHtml()
        {
            // Anonymous objects with lowercase property names match what the page script reads:
            // q.prompt, q.scene and q.options as a plain string array. Weights and DevNote are
            // left out, so scoring can only happen through Score.
            var qData = JsonSerializer.Serialize(Questions.Select(q =>
                new { prompt = q.Prompt, scene = q.Scene, options = q.Options.Select(o => o.Text).ToArray() }));
            // The marker text, including the trailing null, must match the template exactly. If it
            // does not, QUESTIONS stays null in the page and its intro and rendering code fails on
            // QUESTIONS.length.
            return DeckTemplate.Replace("/*__QUESTIONS__*/null", qData);
        }

        /// <summary>
        /// Field names match those the page's showResult function reads (archetype, emoji, tagline,
        /// description, budgetStyle, goals, tips, topTraits). The traits map is included too,
        /// though showResult does not display it.
        /// </summary>
        public static string ResultJson(PersonaResult r) => JsonSerializer.Serialize(new
        {
            archetype = r.Archetype, emoji = r.Emoji, tagline = r.Tagline, description = r.Description,
            budgetStyle = r.BudgetStyle, goals = r.Goals, tips = r.Tips, topTraits = r.TopTraits, traits = r.Traits
        });

        /// <summary>
        /// Builds a standalone report from the same question bank: each prompt with its DevNote, a
        /// table of option weights with a one-line reading, and the archetype formulas as text.
        /// </summary>
        public static string BuildDeveloperInsightHtml()
        {
            // All parts are appended in document order, so the style and header must come first
            // and the closing tags last.
            var sb = new StringBuilder();
            // A constant header with styles, title and a key legend. It is appended as written
            // without passing through Esc.
            sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><style>\nbody{margin:0;background:#0F1420;color:#E2E8F0;font-family:'Segoe UI',sans-serif;padding:22px 26px}\nh1{font-size:22px;margin:0 0 4px} .sub{color:#94A3B8;font-size:13px;margin-bottom:20px}\n.q{background:#151B2C;border:1px solid #232B3E;border-radius:14px;padding:16px 18px;margin-bottom:14px}\n.qp{font-size:15px;font-weight:700;margin-bottom:4px}\n.note{color:#4CC9F0;font-size:12.5px;margin:6px 0 12px;line-height:1.5}\ntable{width:100%;border-collapse:collapse;font-size:12.5px}\ntd,th{text-align:left;padding:6px 8px;border-bottom:1px solid #232B3E;vertical-align:top}\nth{color:#94A3B8;font-size:10.5px;letter-spacing:.05em;text-transform:uppercase}\n.w{color:#FFB703;font-family:Consolas,monospace}\n.arch{background:#151B2C;border:1px solid #232B3E;border-radius:14px;padding:16px 18px;margin-bottom:14px}\n.formula{font-family:Consolas,monospace;color:#8AC926;font-size:12.5px}\n.legend{background:#11172a;border:1px solid #232B3E;border-radius:12px;padding:12px 16px;margin-bottom:18px;font-size:12.5px;line-height:1.7}\ncode{color:#F72585}\n</style></head><body>\n<h1>🛠 Developer's Insight — Spending Personality</h1>\n<div class=\"sub\">Exactly how each answer weighs the behavioral analysis, and how traits map to a spender archetype.\nThis is a non-clinical heuristic for tailoring budgeting suggestions — verify the mapping makes sense before trusting a recommendation.</div>\n<div class=\"legend\"><b>Trait keys:</b>\n<code>C</code> planning/conscientiousness · <code>Imp</code> impulsivity · <code>Soc</code> social/extraversion ·\n<code>Sec</code> security/anxiety · <code>Nov</code> novelty/openness · <code>Sta</code> status ·\n<code>Gen</code> generosity · <code>Foc</code> focus/attention. Each dimension is summed across answers, then normalized 0–100.</div>");

            // Uses the same order as Questions, so the report's numbering matches the positions
            // the quiz page uses.
            for (int n = 0; n < Questions.Count; n++)
            {
                // Numbering is shown one-based, so Questions[0] appears as Q1.
                var q = Questions[n];
                // The prompt is escaped because it is placed as element text.
                sb.Append($"<div class=\"q\"><div class=\"qp\">Q{n + 1}. {Esc(q.Prompt)}</div>");
                // DevNote is escaped in the same way before being placed in the note block.
                sb.Append($"<div class=\"note\">🎯 {Esc(q.DevNote)}</div>");
                // Each option becomes one row: its text, its raw weights, and the reading produced
                // by Implication.
                sb.Append("<table><tr><th>Answer</th><th>Weights</th><th>What choosing it implies</th></tr>");
                // Options are listed in their stored order, which is also their answer index
                // order.
                foreach (var o in q.Options)
                {
                    // Weights are shown as key+value pairs separated by two spaces, e.g. "Imp+3
                    // Nov+1", in the order the dictionary enumerates them. An option with no
                    // weights shows a dash.
                    var w = o.W.Count == 0 ? "—" : string.Join("  ", o.W.Select(kv => $"{kv.Key}+{kv.Value}"));
                    // Text, weight string and implication are all escaped before being placed in
                    // table cells.
                    sb.Append($"<tr><td>{Esc(o.Text)}</td><td class=\"w\">{Esc(w)}</td><td>{Esc(Implication(o.W))}</td></tr>");
                }
                // Closes the table and the question's card before the next question starts.
                sb.Append("</table></div>");
            }

            // Starts the second section, which explains how the normalized traits become an
            // archetype.
            sb.Append("<h1 style=\"margin-top:24px\">Archetype scoring</h1>\n<div class=\"sub\">Normalized traits (0–100) feed these formulas; the highest score wins.</div>");
            // Display-only copies of the formulas in Score. Editing these does not change scoring,
            // and changing Score does not update them.
            var arms = new[]
            {
                ("The Planner", "C×2 + Foc − Imp", "Disciplined, detail-focused, low impulse."),
                ("The Impulse Explorer", "Imp×2 + Nov − C", "Spontaneous novelty-seeker, low planning."),
                ("The Social Spender", "Soc×2 + Gen", "Extraverted and generous; money follows people."),
                ("The Security Seeker", "Sec×2 − Imp", "High financial anxiety, low impulsivity."),
                ("The Minimalist", "C + (100 − Nov) − Sta", "Disciplined, indifferent to novelty and status."),
                ("The Status Spender", "Sta×2 + Soc", "Motivated by appearance and achievement."),
            };
            // Each tuple is unpacked by position into display name, formula text and short
            // description.
            foreach (var (name, formula, comment) in arms)
            {
                // The formula and description are escaped because they contain symbols. The names
                // are inserted as written.
                sb.Append($"<div class=\"arch\"><b>{name}</b><br><span class=\"formula\">{Esc(formula)}</span><br><span style=\"color:#94A3B8;font-size:12.5px\">{Esc(comment)}</span></div>");
            }
            // Closes the document that the constant header opened.
            sb.Append("</body></html>");
            // The string is built only once, here at the end.
            return sb.ToString();
        }

        /// <summary>
        /// Reads an option by its single heaviest weight only. For {Imp 3, Nov 1} the top key is
        /// Imp, giving the impulsive reading. An empty weight set gets a fixed neutral sentence.
        /// </summary>
        private static string Implication(Dictionary<string, int> w)
        {
            // Handles the empty case before First(), which would otherwise throw on an empty
            // sequence.
            if (w.Count == 0) return "Neutral / mildly disciplined.";
            // OrderByDescending is stable, so with equal weights such as {C 2, Sec 2} the key the
            // dictionary enumerates first wins.
            var top = w.OrderByDescending(kv => kv.Value).First().Key;
            // Each known trait key has one fixed sentence. Any key not listed, such as one added
            // to the questions later, falls to the mixed-signal text.
            return top switch
            {
                "Imp" => "Leans impulsive → needs caps & alerts.",
                "C" => "Leans planful → handles flexible budgets well.",
                "Soc" => "Social spender → budget dining/going-out.",
                "Sec" => "Security-driven → prioritize a safety net.",
                "Nov" => "Novelty-seeker → budget a 'new things' allowance.",
                "Sta" => "Status-motivated → use visible goal progress.",
                "Gen" => "Generous → budget gifts & giving.",
                "Foc" => "High attention → manual tracking works.",
                _ => "Mixed signal."
            };
        }

        /// <summary>
        /// Ampersands are replaced first so the entities added by the next two replacements are not
        /// escaped again: "a&lt;b &amp; c" becomes "a&amp;lt;b &amp;amp; c". Only these three
        /// characters are changed.
        /// </summary>
        private static string Esc(string s)
            => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
    }
}
