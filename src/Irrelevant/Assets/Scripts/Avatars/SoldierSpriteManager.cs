using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.Avatars
{
    /// <summary>
    /// Keeps the sprite pages that distant soldiers are drawn from: one page per unit type,
    /// element and player colour, shared by every soldier that needs it and counted, so it is
    /// freed with its last user. When pages are lost (new colours, lost textures) every soldier
    /// shown is prompted to ask for its page again.
    /// </summary>
    public static class SoldierSpriteManager
    {
        /// <summary>The sprite slots of one stack's soldiers, a block per unit of its full strength.</summary>
        public class StackSpriteHolder
        {
            public readonly UnitStack Stack;
            public readonly AvatarBase[] Avatars;

            public StackSpriteHolder(UnitStack stack, int size)
            {
                Stack = stack;
                Avatars = new AvatarBase[size];
            }
        }

        /// <summary>What a sprite page shows: the soldiers of one element of a unit type in one colour.</summary>
        public class FrameContents
        {
            public readonly UnitType unitType;
            public readonly int elementIndex;
            public readonly int symbolIndex;

            public FrameContents(UnitType ut, int element, int symbol)
            {
                unitType = ut;
                elementIndex = element;
                symbolIndex = symbol;
            }

            public bool Matches(UnitType ut, int element, int symbol)
            {
                return ut == unitType && element == elementIndex && symbol == symbolIndex;
            }

            public override string ToString()
            {
                return unitType.ID + " element " + elementIndex + " colour " + symbolIndex;
            }
        }

        class Page
        {
            public int ID;
            public FrameContents Contents;
            public int Users;
        }

        static readonly List<Page> pages = new List<Page>();
        static readonly List<StackSpriteHolder> holders = new List<StackSpriteHolder>();
        static readonly Queue<FrameContents> prompts = new Queue<FrameContents>();
        static int nextPageID = 1;

        public static void InitForGame()
        {
            pages.Clear();
            holders.Clear();
            prompts.Clear();
        }

        public static StackSpriteHolder AllocateStackSpriteHolder(UnitStack stack)
        {
            int size = 0;
            foreach (GameUnit gu in stack.Units)
                size += gu.NumElementsFullStrength;
            StackSpriteHolder h = new StackSpriteHolder(stack, size);
            holders.Add(h);
            return h;
        }

        public static void Release(StackSpriteHolder holder)
        {
            holders.Remove(holder);
        }

        /// <summary>The page for these soldiers, made if need be, with count more users; never 0.</summary>
        public static int RequestSpritePage(UnitType ut, int elementIndex, int colorIndex, int count)
        {
            Page p = pages.Find(x => x.Contents.Matches(ut, elementIndex, colorIndex));
            if (p == null)
            {
                p = new Page { ID = nextPageID++, Contents = new FrameContents(ut, elementIndex, colorIndex) };
                pages.Add(p);
            }
            p.Users += count;
            return p.ID;
        }

        public static void ReleaseSpritePage(UnitType ut, int elementIndex, int colorIndex)
        {
            Page p = pages.Find(x => x.Contents.Matches(ut, elementIndex, colorIndex));
            if (p != null && --p.Users <= 0)
                pages.Remove(p);
        }

        /// <summary>Colours are given out anew: every page is dropped and its soldiers are prompted to ask again.</summary>
        public static void OnNumberOfPlayersChanged()
        {
            OnTexturesPossiblyLost();
        }

        public static void OnTexturesPossiblyLost()
        {
            foreach (Page p in pages)
                prompts.Enqueue(p.Contents);
            pages.Clear();
        }

        /// <summary>Prompts the shown soldiers of one lost page per frame to ask for it again.</summary>
        public static void Update(float deltaRealTime)
        {
            if (prompts.Count == 0)
                return;
            FrameContents req = prompts.Dequeue();
            foreach (StackSpriteHolder h in holders.ToArray())
            {
                foreach (GameUnit gu in h.Stack.Units)
                    gu.PromptRerequestSpritePage(req);
            }
        }
    }
}
