/*
 * Builds a two-level help menu from a static table keyed by screen title. The root lists topic
 * entries, and choosing one loads a new instance of this screen for that topic behind a video
 * background. Each title maps to a HelpScreenParams that gives its video, its parent title and its
 * child titles. The constructor turns the children into TopicMenuEntry items and adds back entries
 * depending on whether a parent exists. Cancel moves up one level through the same table, or to
 * the main menu from the root.
 */
using Microsoft.Xna.Framework;

namespace Domino
{
    sealed class HelpScreenOLD : MenuScreen
    {
        /// <summary>
        /// Marks entries that lead to a child topic, so the layout can tell them apart from back
        /// entries and OnChooseTopic can read the topic title from Text.
        /// </summary>
        sealed class TopicMenuEntry : MenuEntry
        {
            public TopicMenuEntry( string title )
                : base( title )
            {
            }
        }

        /// <summary>
        /// Filled once by the static constructor. Every title passed to the private constructor,
        /// looked up in OnCancel or read from a TopicMenuEntry must be a key here, or the lookup
        /// throws KeyNotFoundException.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, HelpScreenParams> helpScreensData;

        sealed class HelpScreenParams
        {
            public string VideoFileName;

            public string ParentScreenName;

            public string[] ChildrenScreensNames;

            public HelpScreenParams( string videoFileName, string parentScreenName, params string[] childrenScreensNames )
            {
                this.VideoFileName = videoFileName;
                this.ParentScreenName = parentScreenName;
                // Copies the children into a new array, so later changes to the array passed in
                // are not seen here.
                this.ChildrenScreensNames = new string[ childrenScreensNames.Length ];
                for ( int i = 0; i < childrenScreensNames.Length; i++ )
                    this.ChildrenScreensNames[ i ] = childrenScreensNames[ i ];
            }
        }

        static HelpScreenOLD()
        {
            helpScreensData = new System.Collections.Generic.Dictionary<string, HelpScreenParams>();

            // The root has no parent and lists the four topic titles as children. Each topic below
            // names the root as its parent and has no children, so the tree is two levels deep.
            // Add throws if two of these resource strings are equal.
            helpScreensData.Add( Resources.Help, new HelpScreenParams(
                CustomVideoPlayer.VideoFileNameIntro, null, Resources.HelpControls, Resources.HelpPlayRules, Resources.HelpScoringHowToPlay, Resources.HelpWinning
                ) );

            helpScreensData.Add( Resources.HelpControls, new HelpScreenParams(
                CustomVideoPlayer.VideoFileNameIntro, Resources.Help
                ) );

            helpScreensData.Add( Resources.HelpPlayRules, new HelpScreenParams(
                CustomVideoPlayer.VideoFileNameIntro, Resources.Help
                ) );

            helpScreensData.Add( Resources.HelpScoringHowToPlay, new HelpScreenParams(
                CustomVideoPlayer.VideoFileNameIntro, Resources.Help
                ) );

            helpScreensData.Add( Resources.HelpWinning, new HelpScreenParams(
                CustomVideoPlayer.VideoFileNameIntro, Resources.Help
                ) );
        }

        public HelpScreenOLD()
            : this( Resources.Help )
        {
        }

        private HelpScreenOLD( string title )
            : base( title )
        {
            // title selects the table entry and also becomes the menu title passed to the base.
            HelpScreenParams helpScreenParams = helpScreensData[ title ];

            foreach ( string childScreenName in helpScreenParams.ChildrenScreensNames )
            {
                TopicMenuEntry menuEntry = new TopicMenuEntry( childScreenName );

                menuEntry.Selected += OnChooseTopic;

                this.MenuEntries.Add( menuEntry );
            }

            // A topic screen offers both going up one level and going to the main menu. The root
            // offers only the main-menu entry, wired to OnCancel, which returns to the main menu
            // because the root has no parent.
            if ( helpScreenParams.ParentScreenName != null )
            {
                MenuEntry backToPreviousMenuEntry = new MenuEntry( Resources.BackToPrevious );

                backToPreviousMenuEntry.Selected += OnCancel;

                this.MenuEntries.Add( backToPreviousMenuEntry );

                MenuEntry backToMain = new MenuEntry( Resources.BackToMain );

                backToMain.Selected += OnBackToMain;

                this.MenuEntries.Add( backToMain );
            }
            else
            {
                MenuEntry backToMain = new MenuEntry( Resources.BackToMain );

                backToMain.Selected += OnCancel;

                this.MenuEntries.Add( backToMain );
            }
        }

        protected override Vector2 EntriesStartPos
        {
            get
            {
                // Entries start one eighth of the virtual width from the left and 150 pixels down.
                return new Vector2( Resolution.VirtWidth / 8, 150 );
            }
        }

        protected override void OnCancel( PlayerIndex playerIndex )
        {
            // Looks up this screen by its menu title, so menuTitle must still match the key used
            // to build it.
            HelpScreenParams helpScreenParams = helpScreensData[ this.menuTitle ];

            string backScreenName = helpScreenParams.ParentScreenName;

            if ( backScreenName != null )
            {
                helpScreenParams = helpScreensData[ backScreenName ];

                // The parent screen is built fresh, with its own video background, rather than
                // reused.
                LoadingScreen.Load( this.ScreenManager, false, playerIndex,
                    new VideoBackgroundScreen( helpScreenParams.VideoFileName ),
                    new HelpScreenOLD( backScreenName ) );
            }
            else
                this.ScreenManager.ReturnToMainMenu( null );
        }

        void OnChooseTopic( object sender, PlayerIndexEventArgs e )
        {
            // Only TopicMenuEntry items subscribe to this handler, so the cast holds. The entry's
            // text is the child title used as the table key.
            string topicName = ( ( TopicMenuEntry )sender ).Text;

            HelpScreenParams helpScreenParams = helpScreensData[ topicName ];

            LoadingScreen.Load( this.ScreenManager, false, e.PlayerIndex, new VideoBackgroundScreen( helpScreenParams.VideoFileName ), new HelpScreenOLD( topicName ) );
        }

        void OnBackToMain( object sender, PlayerIndexEventArgs e )
        {
            this.ScreenManager.ReturnToMainMenu( null );
        }

        protected override void UpdateMenuEntryLocations()
        {
            // Transition offset
            float transitionOffset = ( float )System.Math.Pow( TransitionPosition, 2 );

            // Same eased transition offset as HelpScreen, applied from EntriesStartPos.
            Vector2 position = EntriesStartPos;

            // Update each nested MenuEntry object.

            if ( ScreenState == ScreenState.TransitionOn )
                position.X -= transitionOffset * 256;
            else
                position.X += transitionOffset * 512;

            // Adds a single 20-pixel gap before the first non-topic entry. At the root, the four
            // topics stack from Y 150, then comes the gap, then the main-menu entry.
            bool newLineDone = false;

            for ( int i = 0; i < this.menuEntries.Count; i++ )
            {
                MenuEntry menuEntry = this.menuEntries[ i ];

                if ( !( menuEntry is TopicMenuEntry ) )
                {
                    if ( !newLineDone )
                    {
                        position.Y += 20;
                        newLineDone = true;
                    }
                }

                menuEntry.Position = position;

                position.Y += menuEntry.GetHeight( this );
            }
        }
    }
}
