/*
 * Turns a list of TokenInfo objects into bindable Token items for the home page list. Afterwards,
 * every token that shares its name, or a non-null realm, with another token is flagged so that its
 * user line becomes visible.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using com.alrilix.tokenlib;

namespace XTokenPortable
{
    public class HomePageViewModel : ThemeTranslatedViewModel
    {
        public ObservableCollection<Token> TokenList { get; set; }

        public class Token : INotifyPropertyChanged
        {
            private string name;
            private string user;
            private string realm;
            private bool twoTokensOfDomain;
            private bool external;
            private bool demo;

            /// <summary>
            /// Each read returns the shared ThemeHelper instance, so a binding path such as
            /// Theme.TextColor reaches the current theme from any token.
            /// </summary>
            public ThemeHelper Theme
            {
                get { return ThemeHelper.getInstance(); }
            }

            public String Id { get; set; }
            public string Name
            {
                get => name;
                set
                {
                    name = value;
                    OnPropertyChanged();
                }
            }
            public string User
            {
                get => user;
                set
                {
                    user = value;
                    OnPropertyChanged();
                }
            }

            public bool UserVisible
            {
                // Computed on each read: the token needs a non-empty user and must either share a
                // name or realm with another token or be external.
                get => !String.IsNullOrEmpty(User) && (TwoTokensOfDomain || External);
            }

            public bool TwoTokensOfDomain
            {
                get => twoTokensOfDomain;
                set
                {
                    twoTokensOfDomain = value;
                    OnPropertyChanged();
                }
            }

            public bool External
            {
                get => external;
                set
                {
                    external = value;
                    OnPropertyChanged();
                }
            }

            public bool Demo
            {
                get => demo;
                set
                {
                    demo = value;
                    OnPropertyChanged();
                }
            }

            public string Realm
            {
                get => realm;
                set
                {
                    realm = value;
                    OnPropertyChanged();
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// CallerMemberName fills in the calling property's name, so each setter raises the
            /// change for itself.
            /// </summary>
            protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                if (PropertyChanged == null)
                    return;
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public HomePageViewModel(List<Object> tokens)
        {
            TokenList = new ObservableCollection<Token>();
            if (tokens != null)
            {
                // Each element is cast to TokenInfo, so an element of any other type throws
                // InvalidCastException.
                foreach (TokenInfo token in tokens)
                {
                    TokenList.Add(new Token()
                    {
                        Id = token.getTokenId(),
                        Name = token.getDescription(),
                        User = token.buildUserInfo(),
                        Realm = token.getRealm(),
                        External = TokenInfo.IsExternalToken(token.getTokenId()),
                        Demo = TokenInfo.IsDemoToken(token.getTokenId()),
                    });
                }

                foreach (var token in TokenList)
                {
                    List<Token> sameNameOrRealmTokens;
                    // The match includes the token itself, so Count > 1 needs at least one other
                    // match. Example: A("Mail", no realm), B("Mail", realm x), C("Bank", realm x):
                    // A matches B by name and B matches C by realm, so all three are flagged.
                    if ((sameNameOrRealmTokens = TokenList.Where(o => o.Name == token.Name || (o.Realm != null && token.Realm != null && o.Realm == token.Realm)).ToList()).Count() > 1)
                    {
                        // there are two tokens of the same name. they will be shown as "Name (User)".
                        foreach (Token matchingToken in sameNameOrRealmTokens)
                            matchingToken.TwoTokensOfDomain = true;
                    }
                }
            }
        }
    }
}
